/*
 * Wraps a stored DesignEntry as a bindable row. The constructor copies the entry's fields once,
 * resolving the preview path against the source directory and flattening the tags into one string.
 * After that, the observable fields raise change notifications when set, while Id, SourcePath and
 * SourceType stay fixed.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using telmerel.PantographManager.Helpers;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.ViewModels;

public partial class DesignEntryItem : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public int Id { get; }
    [ObservableProperty] private string _patternName;
    [ObservableProperty] private string _designerName;
    [ObservableProperty] private string? _previewImagePath;
    [ObservableProperty] private UploadStatus _uploadStatus;
    [ObservableProperty] private string _tagNames;

    public string? SourcePath { get; }
    public SourceType SourceType { get; }

    public DesignEntryItem(DesignEntry entry, string? sourceDir)
    {
        Id = entry.Id;
        _patternName = entry.PatternName;
        _designerName = entry.DesignerName;
        _previewImagePath = PathResolver.Resolve(entry.PreviewImagePath, sourceDir);
        _uploadStatus = entry.UploadStatus;
        // Needs DesignTags and each Tag loaded. Two tags give "A, B" and no tags give an empty
        // string.
        _tagNames = string.Join(", ", entry.DesignTags.Select(dt => dt.Tag.Name));
        SourcePath = entry.SourcePath;
        SourceType = entry.SourceType;
    }
}
