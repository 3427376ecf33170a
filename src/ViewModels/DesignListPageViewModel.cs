/*
 * LoadDesignsAsync reads every stored design with its tags into _allDesigns, and ApplyFilter
 * copies the rows that match the search text and status filter into the bound Designs collection
 * whenever either changes. Each database operation opens its own short-lived context from the
 * factory, then updates the in-memory row or reloads the whole list. Selecting a design lists its
 * images through the scanner and builds tag toggles, and each toggle saves its link as soon as it
 * is ticked. Wix actions need the Collection ID from settings, and local edits to an uploaded
 * design mark it out of sync.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Helpers;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.Services;

namespace telmerel.PantographManager.ViewModels;

/// <summary>
/// A choice of the status filter; a null Status shows every design.
/// </summary>
public record FilterOption(string DisplayName, UploadStatus? Status);

/// <summary>
/// The Design Library page: the stored designs with search and status filter, bulk designer
/// replace, and the images, tags and Wix link of the selected design.
/// </summary>
public partial class DesignListPageViewModel : ObservableObject
{
    private readonly IDbContextFactory<PantographDbContext> _dbFactory;
    private readonly ISettingsService _settingsService;
    private readonly IWixSyncService _syncService;
    private readonly IWixDataService _wixDataService;
    private readonly IDesignScanner _scanner;

    /// <summary>
    /// Holds all rows, while Designs holds only the filtered subset, so removing a design must
    /// touch both lists.
    /// </summary>
    private List<DesignEntryItem> _allDesigns = [];

    public ObservableCollection<DesignEntryItem> Designs { get; } = [];
    /// <summary>
    /// "All" comes first with a null status, followed by one option per UploadStatus value in
    /// declaration order, labelled with the value's name.
    /// </summary>
    public List<FilterOption> FilterOptions { get; } =
        [new("All", null), .. Enum.GetValues<UploadStatus>().Select(s => new FilterOption(s.ToString(), s))];
    public ObservableCollection<string> DesignImages { get; } = [];
    public ObservableCollection<TagCategoryViewModel> TagGroups { get; } = [];

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private FilterOption _selectedFilter;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isSyncing;
    [ObservableProperty] private string _findDesignerText = string.Empty;
    [ObservableProperty] private string _replaceDesignerText = string.Empty;
    [ObservableProperty] private string? _bulkReplaceStatus;
    [ObservableProperty] private DesignEntryItem? _selectedDesign;
    [ObservableProperty] private string? _selectedImagePath;
    [ObservableProperty] private string? _deleteStatus;

    public DesignListPageViewModel(
        IDbContextFactory<PantographDbContext> dbFactory,
        ISettingsService settingsService,
        IWixSyncService syncService,
        IWixDataService wixDataService,
        IDesignScanner scanner)
    {
        _dbFactory = dbFactory;
        _settingsService = settingsService;
        _syncService = syncService;
        _wixDataService = wixDataService;
        _scanner = scanner;
        // Assigning the field instead of the property skips OnSelectedFilterChanged, so
        // ApplyFilter does not run while _allDesigns is still empty.
        _selectedFilter = FilterOptions[0];
    }

    [RelayCommand]
    public async Task LoadDesignsAsync()
    {
        // The entities are read with their tag links and names, ordered by pattern name. The
        // context is disposed on return, and only the wrapping rows are kept.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var entries = await db.DesignEntries
            .Include(d => d.DesignTags).ThenInclude(dt => dt.Tag)
            .OrderBy(d => d.PatternName)
            .ToListAsync();
        var sourceDir = _settingsService.GetSourceDirectory();
        _allDesigns = entries.Select(e => new DesignEntryItem(e, sourceDir)).ToList();
        // Reapplying the filter keeps the current search and status filter across reloads.
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedFilterChanged(FilterOption value) => ApplyFilter();

    private void ApplyFilter()
    {
        // A blank search matches every row. Otherwise the match is a case-insensitive substring of
        // the pattern or the designer, so "ros" matches "Rose Vine".
        var search = SearchText.Trim();
        var shown = _allDesigns
            .Where(d => search.Length == 0
                || d.PatternName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || d.DesignerName.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Where(d => SelectedFilter?.Status is not { } status || d.UploadStatus == status)
            .ToList();

        // Designs is a get-only collection that the view binds to, so it is refilled in place
        // rather than replaced.
        Designs.Clear();
        foreach (var d in shown)
            Designs.Add(d);
        // For example, "Showing 3 of 40 designs."; this also overwrites any earlier StatusMessage.
        StatusMessage = $"Showing {shown.Count} of {_allDesigns.Count} designs.";
    }

    [RelayCommand]
    private async Task SyncWithWixAsync()
    {
        var creds = _settingsService.GetCredentials();
        // Checked before IsSyncing is set, so a missing ID never shows the busy state.
        if (string.IsNullOrEmpty(creds.CollectionId))
        {
            StatusMessage = "Configure Collection ID in Settings first.";
            return;
        }

        // The finally block clears IsSyncing whether the sync succeeds or throws.
        IsSyncing = true;
        StatusMessage = "Syncing with Wix...";
        try
        {
            var result = await _syncService.FullSyncAsync(creds.CollectionId);
            // The reload brings in rows created or updated by the pull. The result message is
            // written afterwards because the reload's ApplyFilter overwrites StatusMessage.
            await LoadDesignsAsync();
            // When the trial cap skipped items, the message reports the skip count in place of the
            // conflict count.
            StatusMessage = result.LimitSkipped > 0
                ? $"Sync complete. {result.Pulled} items, {result.Created} new, {result.Updated} updated — {result.LimitSkipped} skipped (trial limit of {TrialLimits.MaxDesigns})."
                : $"Sync complete. {result.Pulled} items, {result.Created} new, {result.Updated} updated, {result.Conflicts} conflicts.";
        }
        catch (Exception ex) { StatusMessage = $"Sync failed: {ex.Message}"; }
        finally { IsSyncing = false; }
    }

    // ── Bulk designer replace ──

    [RelayCommand]
    private Task ReplaceAllDesignersAsync() =>
        ReplaceDesignersAsync(d => d.DesignerName == FindDesignerText);

    /// <summary>
    /// Only the ticked rows; a Find text, when given, narrows them to that designer.
    /// </summary>
    [RelayCommand]
    private Task ReplaceSelectedDesignersAsync()
    {
        // Ids come from all rows, including ticked rows that the current filter hides.
        var ids = _allDesigns.Where(d => d.IsSelected).Select(d => d.Id).ToHashSet();
        // With an empty Find text, every ticked row matches; otherwise only ticked rows whose
        // designer equals it exactly, case included.
        return ReplaceDesignersAsync(d => ids.Contains(d.Id)
            && (string.IsNullOrEmpty(FindDesignerText) || d.DesignerName == FindDesignerText));
    }

    private async Task ReplaceDesignersAsync(Func<DesignEntry, bool> match)
    {
        // A blank replacement is refused before the database is opened.
        var replacement = ReplaceDesignerText.Trim();
        if (replacement.Length == 0)
        {
            BulkReplaceStatus = "Enter a designer name to replace with. Nothing changed.";
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The match is a plain delegate, so every design is loaded and tested in memory rather
        // than translated to SQL.
        var designs = (await db.DesignEntries.ToListAsync()).Where(match).ToList();
        foreach (var design in designs)
        {
            design.DesignerName = replacement;
            MarkModified(design);
        }
        await db.SaveChangesAsync();
        // The count can be zero; for example, a Find text that no designer equals exactly gives
        // "Designer replaced on 0 design(s)." with nothing saved.
        BulkReplaceStatus = $"Designer replaced on {designs.Count} design(s).";
        // BulkReplaceStatus is a separate property, so the reload's StatusMessage does not
        // overwrite it.
        await LoadDesignsAsync();
    }

    /// <summary>
    /// As a detail save or a tag rename does: the edit time is set, and an uploaded design becomes
    /// out of sync.
    /// </summary>
    private static void MarkModified(DesignEntry design)
    {
        // Stored in UTC.
        design.LocalModifiedAt = DateTime.UtcNow;
        // Only Uploaded changes; NotUploaded, Failed and the other statuses stay as they are.
        if (design.UploadStatus == UploadStatus.Uploaded)
            design.UploadStatus = UploadStatus.OutOfSync;
    }

    // ── Selected design: images and tags ──

    partial void OnSelectedDesignChanged(DesignEntryItem? value)
    {
        // Clearing everything first means a null selection leaves empty image and tag panes.
        DesignImages.Clear();
        TagGroups.Clear();
        DeleteStatus = null;
        SelectedImagePath = null;
        if (value is null) return;

        ListDesignImages(value);
        // The stored preview is preselected even though it may not be among the listed images.
        SelectedImagePath = value.PreviewImagePath;
        // Not awaited, like the Tag Manager's loads; the groups fill in after the handler returns.
        _ = LoadTagGroupsAsync(value);
    }

    private void ListDesignImages(DesignEntryItem design)
    {
        DesignImages.Clear();
        // The scanner receives the resolved source and its type, so folders and archives are both
        // listed.
        foreach (var image in _scanner.ListImagesInSource(ResolveSource(design), design.SourceType))
            DesignImages.Add(image);
    }

    /// <summary>
    /// The source directory is read from settings on each call, so a changed setting takes effect
    /// at once.
    /// </summary>
    private string ResolveSource(DesignEntryItem design) =>
        PathResolver.Resolve(design.SourcePath ?? string.Empty, _settingsService.GetSourceDirectory());

    private async Task LoadTagGroupsAsync(DesignEntryItem design)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var assigned = await db.DesignTags.Where(dt => dt.DesignEntryId == design.Id).Select(dt => dt.TagId).ToListAsync();
        var categories = await db.TagCategories.Include(c => c.Tags).OrderBy(c => c.SortOrder).ToListAsync();
        // The load is not awaited, so the user may already have picked another design; results for
        // a stale selection are dropped rather than mixed into the current groups.
        if (SelectedDesign != design) return;

        foreach (var cat in categories)
        {
            // Tags are sorted by name within each category, and each toggle starts ticked when the
            // design already has that tag.
            var items = cat.Tags.OrderBy(t => t.Name)
                .Select(t => new TagToggleItem(t.Id, t.Name, assigned.Contains(t.Id)))
                .ToList();
            foreach (var item in items)
                item.PropertyChanged += OnTagToggled;
            TagGroups.Add(new TagCategoryViewModel(cat.Name, items));
        }
    }

    /// <summary>
    /// Runs for every property change of a toggle. Only IsChecked changes with a design selected
    /// are saved, and the change applies to the design selected at that moment.
    /// </summary>
    private async void OnTagToggled(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TagToggleItem.IsChecked) || sender is not TagToggleItem item || SelectedDesign is not { } row)
            return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var design = await db.DesignEntries.Include(d => d.DesignTags).ThenInclude(dt => dt.Tag)
            .FirstOrDefaultAsync(d => d.Id == row.Id);
        // A design already deleted from the library is ignored.
        if (design is null) return;

        // A link is added only when the toggle is ticked and missing, and removed only when it is
        // unticked and present, so no duplicate link is created. MarkModified still runs in either
        // case.
        var link = design.DesignTags.FirstOrDefault(dt => dt.TagId == item.TagId);
        // The tag is fetched so the new link carries its name for the TagNames text below.
        if (item.IsChecked && link is null)
            design.DesignTags.Add(new DesignTag { DesignEntryId = design.Id, TagId = item.TagId, Tag = (await db.Tags.FindAsync(item.TagId))! });
        else if (!item.IsChecked && link is not null)
            design.DesignTags.Remove(link);
        MarkModified(design);
        await db.SaveChangesAsync();

        // Rebuilt from the saved links in their collection order, for example "Floral, Modern".
        row.TagNames = string.Join(", ", design.DesignTags.Select(dt => dt.Tag.Name));
        // Copies the OutOfSync status that MarkModified may have set.
        row.UploadStatus = design.UploadStatus;
    }

    [RelayCommand]
    private async Task SetAsPreviewAsync()
    {
        // Both a selected design and a selected image are required.
        if (SelectedDesign is not { } row || string.IsNullOrEmpty(SelectedImagePath)) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var design = await db.DesignEntries.FindAsync(row.Id);
        if (design is null) return;
        // The database stores the path relative to the source directory, while the row keeps the
        // absolute path for display.
        design.PreviewImagePath = PathResolver.MakeRelative(SelectedImagePath, _settingsService.GetSourceDirectory());
        await db.SaveChangesAsync();
        row.PreviewImagePath = SelectedImagePath;
    }

    [RelayCommand]
    private async Task AddImageAsync()
    {
        if (SelectedDesign is null) return;
        // The picker needs the main window's TopLevel, which is resolved from the app-wide service
        // provider.
        var topLevel = TopLevel.GetTopLevel(App.Services.GetService(typeof(MainWindow)) as Window);
        if (topLevel is null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add Image to Design",
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImageAll]
        });
        // A cancelled picker returns an empty list, so nothing is added.
        if (files.Count > 0)
            AddImageFromFile(files[0].Path.LocalPath);
    }

    /// <summary>
    /// Copies the image into the selected design's source, so that it is listed with the design's
    /// images: into its folder, or as an entry under its subfolder of the archive.
    /// </summary>
    public void AddImageFromFile(string imagePath)
    {
        if (SelectedDesign is not { } row) return;
        var fileName = Path.GetFileName(imagePath);
        var source = ResolveSource(row);

        // For a folder source, an existing file of the same name is kept, and the copy is skipped.
        if (row.SourceType == SourceType.Directory)
        {
            var dest = Path.Combine(source, fileName);
            if (!File.Exists(dest))
                File.Copy(imagePath, dest);
        }
        else
        {
            // An archive source has the form "zip path|subfolder". For example,
            // "C:\lib\a.zip|Rose" with "x.png" gives the entry "Rose/x.png", while a missing or
            // empty subfolder puts the entry at the root.
            var parts = source.Split('|', 2);
            var entryName = parts.Length > 1 && parts[1].Length > 0 ? $"{parts[1]}/{fileName}" : fileName;
            using var archive = ZipFile.Open(parts[0], ZipArchiveMode.Update);
            // Unlike the folder case, an existing entry of that name is replaced: it is deleted,
            // then created again.
            archive.GetEntry(entryName)?.Delete();
            archive.CreateEntryFromFile(imagePath, entryName);
        }

        ListDesignImages(row);
        // Selects the added image from the refreshed list, also accepting a listed name that ends
        // in "_" plus the file name. It is null when neither matches.
        SelectedImagePath = DesignImages.FirstOrDefault(p => Path.GetFileName(p) == fileName || Path.GetFileName(p).EndsWith("_" + fileName));
    }

    // ── Wix link ──

    [RelayCommand]
    private async Task SyncToWixAsync()
    {
        if (SelectedDesign is not { } row) return;
        var creds = _settingsService.GetCredentials();
        if (string.IsNullOrEmpty(creds.CollectionId))
        {
            StatusMessage = "Set Collection ID in Settings first.";
            return;
        }

        try
        {
            // The entry passed carries only the design's Id.
            await _syncService.PushItemAsync(creds.CollectionId, new DesignEntry { Id = row.Id });
            // Only the row's status is set; the list is not reloaded.
            row.UploadStatus = UploadStatus.Uploaded;
            StatusMessage = $"Pushed '{row.PatternName}' to Wix.";
        }
        catch (Exception ex) { StatusMessage = $"Push failed: {ex.Message}"; }
    }

    /// <summary>
    /// Forgets the design's Wix item, so the next upload or push creates a new one.
    /// </summary>
    [RelayCommand]
    private async Task ResetSyncAsync()
    {
        if (SelectedDesign is not { } row) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var design = await db.DesignEntries.FindAsync(row.Id);
        if (design is null) return;
        // The design returns to NotUploaded with no Wix item, media URL, hash or sync time.
        ClearWixLink(design);
        await db.SaveChangesAsync();
        row.UploadStatus = design.UploadStatus;
        StatusMessage = $"Sync reset for '{row.PatternName}'.";
    }

    private static void ClearWixLink(DesignEntry design)
    {
        design.WixItemId = null;
        design.WixMediaUrl = null;
        design.WixDataHash = null;
        design.LastSyncedAt = null;
        design.UploadStatus = UploadStatus.NotUploaded;
    }

    [RelayCommand]
    private async Task DeleteLocalAsync()
    {
        if (SelectedDesign is not { } row) return;
        try
        {
            // DeleteLocalDesignAsync clears the selection, which resets DeleteStatus, so the
            // message must be set afterwards.
            await DeleteLocalDesignAsync(row);
            DeleteStatus = $"Deleted '{row.PatternName}' from the library.";
        }
        catch (Exception ex) { DeleteStatus = $"Delete failed: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task DeleteFromWixAsync()
    {
        if (SelectedDesign is not { } row) return;
        try
        {
            // On false, DeleteWixItemAsync has already written the reason to DeleteStatus.
            if (await DeleteWixItemAsync(row))
                DeleteStatus = $"Deleted '{row.PatternName}' from Wix.";
        }
        catch (Exception ex) { DeleteStatus = $"Delete from Wix failed: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task DeleteBothAsync()
    {
        if (SelectedDesign is not { } row) return;
        try
        {
            // Wix is deleted first. If the Wix step refuses or throws, the local design is kept.
            if (!await DeleteWixItemAsync(row)) return;
            await DeleteLocalDesignAsync(row);
            DeleteStatus = $"Deleted '{row.PatternName}' from Wix and the library.";
        }
        catch (Exception ex) { DeleteStatus = $"Delete failed: {ex.Message}"; }
    }

    /// <summary>
    /// Deletes the design's Wix item and clears its link; false, with the reason in DeleteStatus,
    /// when there is no collection or no item.
    /// </summary>
    private async Task<bool> DeleteWixItemAsync(DesignEntryItem row)
    {
        var creds = _settingsService.GetCredentials();
        if (string.IsNullOrEmpty(creds.CollectionId))
        {
            DeleteStatus = "Set Collection ID in Settings first.";
            return false;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var design = await db.DesignEntries.FindAsync(row.Id);
        // A design missing from the library is treated the same as one without an item.
        if (string.IsNullOrEmpty(design?.WixItemId))
        {
            DeleteStatus = "This design has no Wix item.";
            return false;
        }

        // The remote delete runs before the link is cleared, so a failing call leaves the link in
        // place.
        await _wixDataService.DeleteItemAsync(creds.CollectionId, design.WixItemId);
        ClearWixLink(design);
        await db.SaveChangesAsync();
        row.UploadStatus = design.UploadStatus;
        return true;
    }

    private async Task DeleteLocalDesignAsync(DesignEntryItem row)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The link rows are removed with the design in a single SaveChanges.
        db.DesignTags.RemoveRange(db.DesignTags.Where(dt => dt.DesignEntryId == row.Id));
        var design = await db.DesignEntries.FindAsync(row.Id);
        if (design is not null)
            db.DesignEntries.Remove(design);
        await db.SaveChangesAsync();

        // The row is removed from both lists, since the filtered list and the full list are kept
        // separately.
        _allDesigns.Remove(row);
        Designs.Remove(row);
        // Clearing the selection empties the image and tag panes through OnSelectedDesignChanged.
        SelectedDesign = null;
    }
}
