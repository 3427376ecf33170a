/*
 * Uploads selected designs one at a time to remote media and data services, recording each step in
 * the design's database row. For each design the status is saved as Uploading, the preview image
 * is uploaded if found on disk, the tag names are collected, and a CMS item is created with field
 * names taken from the saved mapping. On success the row gets the item id, a UTC timestamp and the
 * Uploaded status. A failing design is marked Failed with its message and the loop moves on, while
 * cancellation exceptions propagate without marking the row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.Services;

namespace telmerel.PantographManager.Services
{
    public class UploadOrchestrator : IUploadOrchestrator
    {
        private readonly IWixMediaService _mediaService;
        private readonly IWixDataService _dataService;
        private readonly ISettingsService _settingsService;
        private readonly IDbContextFactory<PantographDbContext> _dbFactory;
        private readonly ILogger<UploadOrchestrator> _logger;

        public UploadOrchestrator(
            IWixMediaService mediaService,
            IWixDataService dataService,
            ISettingsService settingsService,
            IDbContextFactory<PantographDbContext> dbFactory,
            ILogger<UploadOrchestrator> logger)
        {
            _mediaService = mediaService;
            _dataService = dataService;
            _settingsService = settingsService;
            _dbFactory = dbFactory;
            _logger = logger;
        }

        public async Task UploadDesignsAsync(IEnumerable<DesignEntry> designs, IProgress<UploadProgress> progress, CancellationToken cancellationToken = default)
        {
            // Materialized once so the total reported in progress stays fixed and the source
            // sequence is enumerated only once.
            var designList = designs.ToList();
            // Credentials are read once per batch, while the field mapping and source directory
            // are reread for each design.
            var credentials = _settingsService.GetCredentials();
            var completed = 0;

            foreach (var design in designList)
            {
                // Checked only between designs; cancellation during a design comes from the token
                // passed to each awaited call.
                cancellationToken.ThrowIfCancellationRequested();

                progress.Report(new UploadProgress(completed, designList.Count, design.PatternName, "Uploading image..."));

                try
                {
                    // A new context per design keeps one design's tracked changes from leaking
                    // into the next; it is disposed when the try block ends.
                    using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
                    // The row is reloaded by Id, so the passed-in DesignEntry objects are never
                    // modified.
                    var entry = await db.DesignEntries.FindAsync(new object[] { design.Id }, cancellationToken)
                               ?? throw new InvalidOperationException($"Design {design.Id} not found");

                    entry.UploadStatus = UploadStatus.Uploading;
                    // Saved before any remote call; because the catch skips
                    // OperationCanceledException, a design cancelled mid-upload keeps this
                    // Uploading status.
                    await db.SaveChangesAsync(cancellationToken);

                    var previewPath = Helpers.PathResolver.Resolve(entry.PreviewImagePath, _settingsService.GetSourceDirectory());
                    // With no preview file the upload is skipped and any WixMediaUrl already
                    // stored is kept, otherwise the image field falls back to an empty string.
                    if (!string.IsNullOrEmpty(previewPath) && File.Exists(previewPath))
                    {
                        var result = await _mediaService.UploadImageAsync(previewPath, null, cancellationToken);
                        entry.WixMediaUrl = result.MediaUrl;
                    }

                    progress.Report(new UploadProgress(completed, designList.Count, design.PatternName, "Creating CMS item..."));

                    var tagNames = await db.DesignTags
                        .Where(dt => dt.DesignEntryId == entry.Id)
                        .Include(dt => dt.Tag)
                        .Select(dt => dt.Tag.Name)
                        .ToListAsync(cancellationToken);

                    var mapping = _settingsService.GetFieldMapping();
                    // Keys come from the user's mapping; if two mapped names are equal, the
                    // indexer assignment lets the later value overwrite the earlier without
                    // throwing.
                    var fields = new Dictionary<string, object>
                    {
                        [mapping.PatternName] = entry.PatternName,
                        [mapping.Designer]    = entry.DesignerName,
                        [mapping.MainImage]   = entry.WixMediaUrl ?? string.Empty,
                        [mapping.Tags]        = tagNames,
                    };

                    var wixId = await _dataService.CreateItemAsync(credentials.CollectionId, fields, cancellationToken);

                    entry.WixItemId = wixId;
                    entry.UploadStatus = UploadStatus.Uploaded;
                    entry.UploadedAt = DateTime.UtcNow;
                    // Clears a message left by an earlier failed attempt at this design.
                    entry.ErrorMessage = null;
                    await db.SaveChangesAsync(cancellationToken);

                    _logger.LogInformation("Uploaded {PatternName} successfully", entry.PatternName);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Failed to upload {PatternName}", design.PatternName);

                    // The try block's context is already disposed here, so a fresh one records the
                    // failure; a row that no longer exists is left alone, and cancellation while
                    // recording ends the whole batch.
                    using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
                    var entry = await db.DesignEntries.FindAsync(new object[] { design.Id }, cancellationToken);
                    if (entry is not null)
                    {
                        entry.UploadStatus = UploadStatus.Failed;
                        entry.ErrorMessage = ex.Message;
                        await db.SaveChangesAsync(cancellationToken);
                    }
                }

                // Counts failed designs too, so the reported number is designs processed, not
                // designs uploaded.
                completed++;
                progress.Report(new UploadProgress(completed, designList.Count, design.PatternName, "Done"));
            }
        }
    }
}
