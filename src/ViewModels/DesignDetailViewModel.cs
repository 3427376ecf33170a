/*
 * Backs the detail view for a single design. LoadDesignAsync copies one design entry and its tag
 * links into observable properties, and the commands then write edits back, add or remove tag
 * links, or push the stored entry to Wix. Each operation opens its own short-lived database
 * context from the factory, so no context outlives a call. Every command keys on DesignId, which
 * LoadDesignAsync sets, so a load must come first. Tag changes save and then reload, which
 * rebuilds both the assigned tags and the grouped tags still available.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Helpers;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.Services;

namespace telmerel.PantographManager.ViewModels;

public partial class DesignDetailViewModel : ObservableObject
{
    private readonly IDbContextFactory<PantographDbContext> _dbFactory;
    private readonly IWixSyncService _syncService;
    private readonly ISettingsService _settingsService;

    [ObservableProperty] private int _designId;
    [ObservableProperty] private string _patternName = string.Empty;
    [ObservableProperty] private string? _embeddedName;
    [ObservableProperty] private string _designerName = string.Empty;
    [ObservableProperty] private string? _productCode;
    [ObservableProperty] private string? _copyright;
    [ObservableProperty] private string? _vendor;
    [ObservableProperty] private string? _website;
    [ObservableProperty] private string _previewImagePath = string.Empty;
    [ObservableProperty] private string _tagNames = string.Empty;
    [ObservableProperty] private string _pushStatusText = string.Empty;
    [ObservableProperty] private bool _isPushing;

    public ObservableCollection<Tag> AssignedTags { get; } = [];
    public ObservableCollection<TagCategoryGroup> TagGroups { get; } = [];

    public DesignDetailViewModel(IDbContextFactory<PantographDbContext> dbFactory, IWixSyncService syncService, ISettingsService settingsService)
    {
        _dbFactory = dbFactory;
        _syncService = syncService;
        _settingsService = settingsService;
    }

    public async Task LoadDesignAsync(int designId)
    {
        // DesignId is set before the lookup, so when no entry matches, DesignId still changes
        // while every other field keeps its earlier value.
        DesignId = designId;
        using var db = await _dbFactory.CreateDbContextAsync();
        var d = await db.DesignEntries.Include(x => x.DesignTags).ThenInclude(dt => dt.Tag)
            .FirstOrDefaultAsync(x => x.Id == designId);
        if (d == null) return;
        PatternName = d.PatternName;
        EmbeddedName = d.EmbeddedName;
        DesignerName = d.DesignerName;
        ProductCode = d.ProductCode;
        Copyright = d.Copyright;
        Vendor = d.Vendor;
        Website = d.Website;
        PreviewImagePath = PathResolver.Resolve(d.PreviewImagePath, _settingsService.GetSourceDirectory());
        AssignedTags.Clear();
        foreach (var dt in d.DesignTags) AssignedTags.Add(dt.Tag);
        var categories = await db.TagCategories.Include(c => c.Tags).OrderBy(c => c.SortOrder).ToListAsync();
        // The assigned ids go into a set, so the check for each tag in the category loop below
        // costs a single lookup.
        var assignedIds = AssignedTags.Select(t => t.Id).ToHashSet();
        TagGroups.Clear();
        foreach (var cat in categories)
        {
            // Only unassigned tags are offered, sorted by name. For a category with tags A and B
            // where A is assigned, the group holds only B. If both are assigned, the category gets
            // no group at all.
            var unassigned = cat.Tags.Where(t => !assignedIds.Contains(t.Id)).OrderBy(t => t.Name).ToList();
            if (unassigned.Count > 0) TagGroups.Add(new TagCategoryGroup(cat.Name, new ObservableCollection<Tag>(unassigned)));
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // The entity is fetched fresh and every editable field is overwritten with the current
        // property values, so saving replaces whatever the database held.
        var d = await db.DesignEntries.FindAsync(DesignId);
        if (d == null) return;
        d.PatternName = PatternName;
        // A null embedded name is stored as an empty string, while the other optional fields are
        // saved as null.
        d.EmbeddedName = EmbeddedName ?? string.Empty;
        d.DesignerName = DesignerName;
        d.ProductCode = ProductCode;
        d.Copyright = Copyright;
        d.Vendor = Vendor;
        d.Website = Website;
        d.LocalModifiedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    [RelayCommand]
    private async Task AddTagAsync(Tag tag)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // The link row is inserted without checking whether it already exists. The reload then
        // moves the tag from the available groups into AssignedTags.
        db.DesignTags.Add(new DesignTag { DesignEntryId = DesignId, TagId = tag.Id });
        await db.SaveChangesAsync();
        await LoadDesignAsync(DesignId);
    }

    [RelayCommand]
    private async Task RemoveTagAsync(Tag tag)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var dt = await db.DesignTags.FirstOrDefaultAsync(x => x.DesignEntryId == DesignId && x.TagId == tag.Id);
        // Removing a tag that is not linked changes nothing, but the view still reloads.
        if (dt != null) { db.DesignTags.Remove(dt); await db.SaveChangesAsync(); }
        await LoadDesignAsync(DesignId);
    }

    [RelayCommand]
    private async Task PushToWixAsync()
    {
        var creds = _settingsService.GetCredentials();
        // Pushing stops here with a status message when no collection id is configured.
        if (string.IsNullOrEmpty(creds.CollectionId))
        {
            PushStatusText = "Set Collection ID in Settings first.";
            return;
        }

        IsPushing = true;
        PushStatusText = "Pushing to Wix...";
        // Any exception from the database or the sync service ends up in the status text rather
        // than propagating, and the finally block clears IsPushing on both success and failure.
        try
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var d = await db.DesignEntries.FindAsync(DesignId);
            if (d != null)
            {
                await _syncService.PushItemAsync(creds.CollectionId, d);
                PushStatusText = "Pushed successfully.";
            }
        }
        catch (Exception ex) { PushStatusText = $"Push failed: {ex.Message}"; }
        finally { IsPushing = false; }
    }
}

/// <summary>
/// Pairs a category name with its still-unassigned tags for grouped display.
/// </summary>
public record TagCategoryGroup(string CategoryName, ObservableCollection<Tag> Tags);
