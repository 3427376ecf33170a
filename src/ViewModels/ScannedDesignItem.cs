/*
 * Wraps one scanned design as a bindable item. The constructor copies the design's fields once
 * into backing fields for properties generated by the MVVM toolkit, so edits raise change
 * notifications without altering the design. Selection starts from the scan outcome.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using telmerel.PantographManager.Helpers;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.ViewModels;

public partial class ScannedDesignItem : ObservableObject
{
    public ScannedDesignItem(ScannedDesign design, string sourceDir)
    {
        _patternName = design.PatternName;
        _embeddedName = design.EmbeddedName;
        _designerName = design.DesignerName;
        _productCode = design.ProductCode;
        _copyright = design.Copyright;
        _vendor = design.Vendor;
        _website = design.Website;
        _hasVideo = design.HasVideo;
        // The preview path is whatever PathResolver returns for the scanned path and sourceDir,
        // not the raw scanned value.
        _previewImagePath = PathResolver.Resolve(design.PreviewImagePath, sourceDir);
        _sourcePath = design.SourcePath;
        _sourceType = design.SourceType;
        _alreadyImported = design.AlreadyImported;
        _scanError = design.ScanError;
        // Only error-free, not-yet-imported designs start selected; an already imported design
        // starts unchecked.
        _isSelected = design.ScanError == null && !design.AlreadyImported;
    }

    /// <summary>
    /// The constructor writes backing fields directly, so no change notifications fire during
    /// construction.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _patternName;
    [ObservableProperty] private string? _embeddedName;
    [ObservableProperty] private string _designerName;
    [ObservableProperty] private string? _productCode;
    [ObservableProperty] private string? _copyright;
    [ObservableProperty] private string? _vendor;
    [ObservableProperty] private string? _website;
    [ObservableProperty] private bool _hasVideo;
    [ObservableProperty] private string _previewImagePath;
    [ObservableProperty] private string _sourcePath;
    [ObservableProperty] private SourceType _sourceType;
    [ObservableProperty] private bool _alreadyImported;
    [ObservableProperty] private string? _scanError;
}
