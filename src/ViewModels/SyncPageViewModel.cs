/*
 * Runs the sync page by reading credentials from settings, refusing to start without a collection
 * ID, and then calling the sync service with a progress reporter that updates the bound counters
 * and status text. Each run sets IsSyncing before the service call and clears it in a finally
 * block, even when the run is cancelled or fails. A full sync clears the conflict list and refills
 * it from the result. Keeping the local side of a conflict pushes the stored row before the
 * conflict is dropped, while keeping the Wix side only drops it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Services;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.ViewModels;

public class DiscoveredFieldItem
{
    public DiscoveredFieldItem(string fieldId, string displayName, string fieldType)
    {
        FieldId = fieldId;
        DisplayName = displayName;
        FieldType = fieldType;
    }

    public string FieldId { get; }
    public string DisplayName { get; }
    public string FieldType { get; }
}

public class WixSiteItem
{
    public WixSiteItem(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }
    public string DisplayName { get; }
    /// <summary>
    /// Returns only the display name, so a list bound without a template shows the name rather than
    /// the id.
    /// </summary>
    public override string ToString() => DisplayName;
}

public class WixCollectionItem
{
    public WixCollectionItem(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }
    public string DisplayName { get; }
    /// <summary>
    /// Shows both parts, so an item with DisplayName "Patterns" and Id "p1" reads "Patterns (p1)".
    /// </summary>
    public override string ToString() => $"{DisplayName} ({Id})";
}

public partial class SyncPageViewModel : ObservableObject
{
    private readonly IWixSyncService _syncService;
    private readonly ISettingsService _settingsService;
    private readonly IDbContextFactory<PantographDbContext> _dbFactory;

    [ObservableProperty]
    private bool _isSyncing;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private int _progressValue;

    /// <summary>
    /// Starts at 100 until the first progress report replaces it with the reported total.
    /// </summary>
    [ObservableProperty]
    private int _progressMax = 100;

    [ObservableProperty]
    private string _currentItemText = string.Empty;

    [ObservableProperty]
    private int _pulledCount;

    [ObservableProperty]
    private int _createdCount;

    [ObservableProperty]
    private int _updatedCount;

    [ObservableProperty]
    private int _conflictCount;

    /// <summary>
    /// Filled only by a full sync and shrunk by the resolve commands; ConflictCount is reset from
    /// its Count after each removal.
    /// </summary>
    public ObservableCollection<ConflictItem> Conflicts { get; } = [];

    public SyncPageViewModel(
        IWixSyncService syncService,
        ISettingsService settingsService,
        IDbContextFactory<PantographDbContext> dbFactory)
    {
        _syncService = syncService;
        _settingsService = settingsService;
        _dbFactory = dbFactory;
    }

    [RelayCommand]
    private async Task FullSyncAsync(CancellationToken ct)
    {
        var creds = _settingsService.GetCredentials();
        if (string.IsNullOrEmpty(creds.CollectionId))
        {
            StatusText = "Configure Collection ID in Settings first.";
            return;
        }
        IsSyncing = true;
        StatusText = "Starting full sync...";
        // Clears conflicts from an earlier run so they don't mix with the new result; Pulled,
        // Created and Updated keep their old values until the result arrives.
        Conflicts.Clear();
        ConflictCount = 0;
        try
        {
            var progress = new Progress<SyncProgress>(p =>
            {
                ProgressValue = p.Processed;
                // A total of zero or less becomes 1, so the bar never gets a zero maximum; with
                // Total 0 and Processed 0 the bar shows empty.
                ProgressMax = p.Total > 0 ? p.Total : 1;
                CurrentItemText = p.CurrentItem;
                // Reports are posted, so the last ones can arrive after the result is shown; those
                // leave the result in place.
                if (IsSyncing) StatusText = $"Syncing {p.Processed}/{p.Total}...";
            });
            var result = await _syncService.FullSyncAsync(creds.CollectionId, progress, ct);
            PulledCount = result.Pulled;
            CreatedCount = result.Created;
            UpdatedCount = result.Updated;
            ConflictCount = result.Conflicts;
            // Local values come from the stored entry, and the Wix values are read from the
            // dictionary by key; a missing key or a null value becomes "".
            foreach (var c in result.ConflictItems)
                Conflicts.Add(new ConflictItem(c.LocalEntry.Id, c.LocalEntry.PatternName, c.LocalEntry.DesignerName,
                    c.WixData.TryGetValue("designerName", out var wd) ? wd?.ToString() ?? "" : "",
                    c.WixData.TryGetValue("patternName", out var wn) ? wn?.ToString() ?? "" : ""));
            // Any skipped items pick the trial-limit message, which leaves out the conflict count;
            // with LimitSkipped 3 it ends with "3 skipped (trial limit of …)".
            StatusText = result.LimitSkipped > 0
                ? $"Sync complete. {result.Pulled} items, {result.Created} new, {result.Updated} updated — {result.LimitSkipped} skipped (trial limit of {TrialLimits.MaxDesigns})."
                : $"Sync complete. {result.Pulled} items, {result.Created} new, {result.Updated} updated, {result.Conflicts} conflicts.";
        }
        catch (OperationCanceledException) { StatusText = "Sync cancelled."; }
        catch (Exception ex) { StatusText = $"Sync failed: {ex.Message}"; }
        finally { IsSyncing = false; }
    }

    [RelayCommand]
    private async Task PushPendingAsync(CancellationToken ct)
    {
        var creds = _settingsService.GetCredentials();
        if (string.IsNullOrEmpty(creds.CollectionId))
        {
            StatusText = "Configure Collection ID in Settings first.";
            return;
        }
        IsSyncing = true;
        StatusText = "Pushing pending items...";
        try
        {
            var progress = new Progress<SyncProgress>(p =>
            {
                ProgressValue = p.Processed;
                ProgressMax = p.Total > 0 ? p.Total : 1;
                CurrentItemText = p.CurrentItem;
                if (IsSyncing) StatusText = $"Pushing {p.Processed}/{p.Total}...";
            });
            var pushed = await _syncService.PushPendingAsync(creds.CollectionId, progress, ct);
            StatusText = $"Done. Pushed {pushed} items.";
            // The pushed count is shown in UpdatedCount, while Pulled and Created keep whatever
            // the last full sync set.
            UpdatedCount = pushed;
        }
        catch (OperationCanceledException) { StatusText = "Push cancelled."; }
        catch (Exception ex) { StatusText = $"Push failed: {ex.Message}"; }
        finally { IsSyncing = false; }
    }

    [RelayCommand]
    private async Task ResolveKeepLocalAsync(ConflictItem conflict)
    {
        var creds = _settingsService.GetCredentials();
        // Returns without any status message, so the conflict stays in the list.
        if (string.IsNullOrEmpty(creds.CollectionId)) return;
        using var db = await _dbFactory.CreateDbContextAsync();
        // Looks the row up by primary key and gets null if it was deleted; then nothing is pushed,
        // but the conflict is still removed below.
        var entry = await db.FindAsync<DesignEntry>(conflict.DesignId);
        try
        {
            if (entry != null)
                await _syncService.PushItemAsync(creds.CollectionId, entry);
        }
        catch (Exception ex)
        {
            // A failed push returns here with its message, so the conflict is removed only after
            // a successful send or a missing row.
            StatusText = $"Keep local failed: {ex.Message}";
            return;
        }
        Conflicts.Remove(conflict);
        ConflictCount = Conflicts.Count;
    }

    [RelayCommand]
    private Task ResolveKeepWixAsync(ConflictItem conflict)
    {
        // No data is sent or changed; the conflict is only taken off the list.
        Conflicts.Remove(conflict);
        ConflictCount = Conflicts.Count;
        return Task.CompletedTask;
    }
}

/// <summary>
/// WixDesigner comes before WixName here, and the full sync passes designerName then patternName in
/// that same order.
/// </summary>
public record ConflictItem(int DesignId, string LocalName, string LocalDesigner, string WixDesigner, string WixName);
