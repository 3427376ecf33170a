using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Helpers;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services;

/// <summary>
/// Two-way sync between the local design library and a Wix data collection; each public call opens
/// its own short-lived DbContext from the factory.
/// </summary>
public class WixSyncService : IWixSyncService
{
    private readonly IDbContextFactory<PantographDbContext> _dbFactory;
    private readonly IWixDataService _wixDataService;
    private readonly IWixMediaService _wixMediaService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<WixSyncService> _logger;

    public WixSyncService(
        IDbContextFactory<PantographDbContext> dbFactory,
        IWixDataService wixDataService,
        IWixMediaService wixMediaService,
        ISettingsService settingsService,
        ILogger<WixSyncService> logger)
    {
        _dbFactory = dbFactory;
        _wixDataService = wixDataService;
        _wixMediaService = wixMediaService;
        _settingsService = settingsService;
        _logger = logger;
    }

    public async Task<SyncResult> PullAllItemsAsync(
        string collectionId,
        IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // 1. Fetch all items from Wix
        progress?.Report(new SyncProgress(0, 0, "Fetching items from Wix..."));
        // Only one query is made with a limit of 1000, so wixTotalCount may exceed
        // allWixItems.Count.
        var queryResult = await _wixDataService.QueryItemsAsync(collectionId, 1000, ct);
        var allWixItems = queryResult.Items;
        var wixTotalCount = queryResult.TotalCount;
        progress?.Report(new SyncProgress(allWixItems.Count, wixTotalCount, "Fetching items..."));

        // 2. Load existing local entries into dictionary by WixItemId and by PatternName for fallback matching
        var localEntries = await db.DesignEntries
            .Include(d => d.DesignTags).ThenInclude(dt => dt.Tag)
            .ToListAsync(ct);

        // Two local rows sharing a WixItemId, or pattern names equal ignoring case, keep the first
        // one met. Only rows not yet linked to a Wix item can be matched by name.
        var byWixId = localEntries.Where(e => !string.IsNullOrEmpty(e.WixItemId))
            .GroupBy(e => e.WixItemId!).ToDictionary(g => g.Key, g => g.First());
        var byName = localEntries.Where(e => string.IsNullOrEmpty(e.WixItemId))
            .GroupBy(e => e.PatternName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // 3. Load tag map once — merge operations use cache to avoid N+1 queries
        var allTags = await db.Tags.ToListAsync(ct);
        // FirstAsync throws if no "Uncategorized" category exists, so that row must be present
        // before any pull.
        var uncategorized = await db.TagCategories.FirstAsync(c => c.Name == "Uncategorized", ct);

        var fields = _settingsService.GetFieldMapping();

        // Get library stats for limit checking
        var libraryCount = await db.DesignEntries.CountAsync(ct);

        // The library holds at most 5 designs
        var maxInsert = Math.Max(0, 5 - libraryCount);

        // The cap is counted from rows in the database before this pull, so with 3 rows at most 2
        // are created and every further unmatched item only raises limitSkipped.
        int pulled = 0, created = 0, updated = 0, limitSkipped = 0;
        var conflicts = new List<SyncConflict>();

        foreach (var wixItem in allWixItems)
        {
            pulled++;
            // Items without an "_id" string still match by name, but a new row then gets a null
            // WixItemId and SourcePath "wix:".
            var wixId = wixItem.TryGetValue("_id", out var idElem) ? idElem.GetString() : null;
            var patternName = GetStringField(wixItem, fields.PatternName) ?? "Unknown";

            progress?.Report(new SyncProgress(pulled, allWixItems.Count, patternName));

            // Find local match: by WixItemId first, then by pattern name
            DesignEntry? localMatch = null;
            if (wixId != null)
                byWixId.TryGetValue(wixId, out localMatch);

            // The name fallback links a local row made before it had a Wix id; the row then takes
            // that id below, and leaves the fallback so no other item of that name takes it.
            if (localMatch == null && byName.Remove(patternName, out var unlinked))
                localMatch = unlinked;

            // The hash covers the mapped fields in the order a push sends them, so a push and the
            // next pull of the unchanged item give the same hash, and a change to any of them
            // counts as a Wix-side change.
            var wixHash = ComputeHash(new[] { fields.PatternName, fields.Designer, fields.Tags, fields.MainImage, fields.ImageAltText }
                .Where(k => !string.IsNullOrEmpty(k) && wixItem.ContainsKey(k)).Distinct()
                .ToDictionary(k => k, k => wixItem[k]));

            if (localMatch == null)
            {
                // New local row from Wix — enforce 5-item limit
                if (created >= maxInsert)
                {
                    limitSkipped++;
                    continue;
                }

                var entry = new DesignEntry
                {
                    PatternName = patternName,
                    DesignerName = GetStringField(wixItem, fields.Designer) ?? "Unknown",
                    WixItemId = wixId,
                    WixMediaUrl = GetStringField(wixItem, fields.MainImage),
                    PreviewImagePath = GetStringField(wixItem, fields.MainImage) ?? string.Empty,
                    UploadStatus = UploadStatus.Uploaded,
                    WixDataHash = wixHash,
                    LastSyncedAt = DateTime.UtcNow,
                    SourcePath = $"wix:{wixId}",
                };

                // Enrich with tags — resolve against cached tag map (no N+1)
                var wixTags = GetTagsFromWixItem(wixItem, fields.Tags);
                if (wixTags.Length > 0)
                {
                    var merged = TagMapper.MergeWixTags(wixTags, allTags, uncategorized);
                    foreach (var tag in merged)
                    {
                        // Id 0 marks a tag not yet saved; adding it to allTags lets later items in
                        // this loop reuse the same instance instead of inserting a duplicate.
                        if (tag.Id == 0) { db.Tags.Add(tag); allTags.Add(tag); }
                        entry.DesignTags.Add(new DesignTag { DesignEntry = entry, Tag = tag });
                    }
                }

                db.DesignEntries.Add(entry);
                created++;
            }
            else
            {
                // Existing row — update if newer
                localMatch.WixItemId ??= wixId;

                // A null LocalModifiedAt or LastSyncedAt makes this comparison false, so the row
                // is not treated as locally changed.
                var localDirty = localMatch.LocalModifiedAt > localMatch.LastSyncedAt;
                // A row never hashed has nothing to compare, so it cannot conflict; the branch
                // below adopts Wix values for it.
                var hashChanged = localMatch.WixDataHash != null && localMatch.WixDataHash != wixHash;

                if (localDirty && hashChanged)
                {
                    // Genuine conflict: both sides changed since last sync
                    var wixValues = wixItem.ToDictionary(
                        kvp => kvp.Key,
                        kvp => (object)kvp.Value.ToString());
                    // Conflicting rows are left untouched, including their hash, so the same
                    // conflict is reported on every pull until resolved.
                    conflicts.Add(new SyncConflict(localMatch, wixValues));
                    // Don't auto-sync — leave for manual resolution
                }
                else if (hashChanged || localMatch.WixDataHash == null)
                {
                    localMatch.PatternName = patternName;
                    localMatch.DesignerName = GetStringField(wixItem, fields.Designer) ?? localMatch.DesignerName;
                    localMatch.WixMediaUrl = GetStringField(wixItem, fields.MainImage) ?? localMatch.WixMediaUrl;
                    localMatch.WixDataHash = wixHash;
                    localMatch.LastSyncedAt = DateTime.UtcNow;
                    updated++;
                }
            }
        }

        // One save at the end: a cancel or failure mid-loop keeps none of this pull's changes.
        await db.SaveChangesAsync(ct);
        return new SyncResult(pulled, created, updated, conflicts.Count, conflicts, limitSkipped);
    }

    public async Task PushItemAsync(
        string collectionId,
        DesignEntry entry,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // The row is reloaded in this context so changes are tracked and saved here; the passed
        // entry is used only for its Id.
        var local = await db.DesignEntries
            .Include(d => d.DesignTags).ThenInclude(dt => dt.Tag)
            .FirstAsync(d => d.Id == entry.Id, ct);

        var fields = _settingsService.GetFieldMapping();
        var tags = TagMapper.FlattenTags(local.DesignTags.Select(dt => dt.Tag));

        // Upload image if not already uploaded
        var resolvedPath = PathResolver.Resolve(local.PreviewImagePath, _settingsService.GetSourceDirectory());
        // An image is uploaded only once; after WixMediaUrl is set, a changed local preview is not
        // uploaded again.
        if (string.IsNullOrEmpty(local.WixMediaUrl)
            && !string.IsNullOrEmpty(resolvedPath)
            && File.Exists(resolvedPath))
        {
            var mediaResult = await _wixMediaService.UploadImageAsync(
                resolvedPath, cancellationToken: ct);
            local.WixMediaUrl = mediaResult.MediaUrl;
        }

        var data = new Dictionary<string, object>
        {
            [fields.PatternName] = local.PatternName,
            [fields.Designer] = local.DesignerName,
            [fields.Tags] = tags,
        };

        if (local.WixMediaUrl != null)
            data[fields.MainImage] = local.WixMediaUrl;

        if (!string.IsNullOrEmpty(fields.ImageAltText))
            data[fields.ImageAltText] = local.PatternName;

        if (!string.IsNullOrEmpty(local.WixItemId))
        {
            try
            {
                await _wixDataService.UpdateItemAsync(collectionId, local.WixItemId, data, ct);
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("NotFound") || ex.Message.Contains("404"))
            {
                // Item was deleted from Wix — a new item replaces the stale ID
                _logger.LogWarning("Wix item {WixItemId} not found, creating new item for {PatternName}",
                    local.WixItemId, local.PatternName);
                local.WixItemId = await _wixDataService.CreateItemAsync(collectionId, data, ct);
            }
        }
        else
        {
            local.WixItemId = await _wixDataService.CreateItemAsync(collectionId, data, ct);
        }

        // Mark as uploaded
        local.UploadStatus = UploadStatus.Uploaded;
        var json = JsonSerializer.SerializeToUtf8Bytes(data);
        // This hashes the pushed fields, as a pull hashes the same fields of the Wix item, so the
        // next pull sees a change only when the item was changed on Wix.
        local.WixDataHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(json));
        // LastSyncedAt is set after any local edit time, so the row stops counting as dirty.
        local.LastSyncedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    public async Task<SyncResult> FullSyncAsync(
        string collectionId,
        IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Pull first to get latest from Wix
        var pullResult = await PullAllItemsAsync(collectionId, progress, ct);

        // Then push items that have LocalModifiedAt > LastSyncedAt
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Rows that have never synced but were edited locally are pushed as well.
        var dirtyItems = await db.DesignEntries
            .Where(d => d.LocalModifiedAt != null &&
                        (d.LastSyncedAt == null || d.LocalModifiedAt > d.LastSyncedAt))
            .ToListAsync(ct);

        // Exclude conflicts from push
        var conflictIds = pullResult.ConflictItems.Select(c => c.LocalEntry.Id).ToHashSet();

        var pushed = 0;
        // Each push opens its own context and saves alone, so a failure partway leaves earlier
        // pushes saved and later ones pending.
        foreach (var item in dirtyItems.Where(e => !conflictIds.Contains(e.Id)))
        {
            await PushItemAsync(collectionId, item, ct);
            pushed++;
        }

        // Pushed items are added to Updated; the pull's own counts are kept.
        return pullResult with { Updated = pullResult.Updated + pushed };
    }

    public async Task<int> PushPendingAsync(
        string collectionId,
        IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Query pending items by UploadStatus regardless of LocalModifiedAt state
        var pending = await db.DesignEntries
            .Where(d => d.UploadStatus == UploadStatus.NotUploaded ||
                        d.UploadStatus == UploadStatus.Failed ||
                        d.UploadStatus == UploadStatus.OutOfSync)
            .ToListAsync(ct);

        var pushed = 0;
        foreach (var entry in pending)
        {
            // Checked before each item so a cancel stops between pushes, not in the middle of one.
            ct.ThrowIfCancellationRequested();
            progress?.Report(new SyncProgress(pushed, pending.Count, entry.PatternName));
            await PushItemAsync(collectionId, entry, ct);
            pushed++;
        }

        progress?.Report(new SyncProgress(pushed, pending.Count, "Done"));
        return pushed;
    }

    private static string? GetStringField(Dictionary<string, JsonElement> item, string key)
    {
        // Missing keys and non-string values, null included, both give null, so callers fall back
        // to their defaults.
        if (item.TryGetValue(key, out var elem) && elem.ValueKind == JsonValueKind.String)
            return elem.GetString();
        return null;
    }

    private static string[] GetTagsFromWixItem(Dictionary<string, JsonElement> item, string tagsField)
    {
        if (!item.TryGetValue(tagsField, out var elem))
            return [];

        // Non-array values and non-string elements are dropped without error.
        if (elem.ValueKind == JsonValueKind.Array)
            return elem.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!)
                .ToArray();

        return [];
    }

    private static string ComputeHash(Dictionary<string, JsonElement> item)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(item);
        var hash = System.Security.Cryptography.SHA256.HashData(json);
        return Convert.ToHexString(hash);
    }
}
