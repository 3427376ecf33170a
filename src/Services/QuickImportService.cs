/*
 * Imports a batch of design zip archives in one pass. Each zip is copied into the configured
 * source directory and scanned there, and its designs are split into clean items and items needing
 * review. Clean items are added through one database context and saved with a single
 * SaveChangesAsync, subject to a name-uniqueness check and a cap of five stored designs. Review
 * items are appended to the shared scan page view model and the app navigates there. The design
 * list reloads if anything was imported, and one notification sums up the outcome.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.ViewModels;
using telmerel.PantographManager.Views;

namespace telmerel.PantographManager.Services
{
    public class QuickImportService : IQuickImportService
    {
        private readonly IDesignScanner _scanner;
        private readonly ISettingsService _settingsService;
        private readonly IDbContextFactory<PantographDbContext> _dbFactory;
        private readonly INotificationService _notificationService;
        private readonly INavigationService _navigationService;
        /// <summary>
        /// Injected view model instances that this service mutates directly, appending scan results
        /// to one and executing the load command of the other.
        /// </summary>
        private readonly ScanPageViewModel _scanPageViewModel;
        private readonly DesignListPageViewModel _designListViewModel;
        private readonly ILogger<QuickImportService> _logger;

        public QuickImportService(
            IDesignScanner scanner,
            ISettingsService settingsService,
            IDbContextFactory<PantographDbContext> dbFactory,
            INotificationService notificationService,
            INavigationService navigationService,
            ScanPageViewModel scanPageViewModel,
            DesignListPageViewModel designListViewModel,
            ILogger<QuickImportService> logger)
        {
            _scanner = scanner;
            _settingsService = settingsService;
            _dbFactory = dbFactory;
            _notificationService = notificationService;
            _navigationService = navigationService;
            _scanPageViewModel = scanPageViewModel;
            _designListViewModel = designListViewModel;
            _logger = logger;
        }

        /// <summary>
        /// Zips are processed in order, and a zip that fails to copy or scan becomes a review item
        /// instead of stopping the batch; an empty array stores nothing, navigates nowhere and
        /// shows no notification.
        /// </summary>
        public async Task QuickImportAsync(string[] zipPaths)
        {
            // The source directory is read from disk on each call and must already exist, because
            // every zip is copied into it before scanning.
            var scanDir = _settingsService.GetSourceDirectory();
            if (string.IsNullOrEmpty(scanDir) || !Directory.Exists(scanDir))
            {
                _notificationService.Show("Import Failed", "Source directory not configured. Set it in Settings first.", NotificationType.Error, TimeSpan.FromSeconds(5));
                return;
            }

            // Phase 1: Scan all zips
            var cleanItems = new List<ScannedDesign>();
            var problemItems = new List<ScannedDesign>();

            foreach (var zipPath in zipPaths)
            {
                try
                {
                    // Scanning runs on the copy, so stored SourcePath values point into the source
                    // directory rather than at the file the user picked.
                    var sourcePath = CopyToScanDirectory(zipPath, scanDir);
                    var results = await _scanner.ScanZipFileAsync(sourcePath);
                    foreach (var item in results)
                    {
                        // A design is routed to review if the scanner reported an error or already
                        // found it imported; only the rest are considered for insertion.
                        if (item.ScanError != null || item.AlreadyImported)
                            problemItems.Add(item);
                        else
                            cleanItems.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to import zip: {ZipPath}", zipPath);
                    // A placeholder entry carries the failure to the scan page; its SourcePath is
                    // the original zip because the copy may not exist.
                    problemItems.Add(new ScannedDesign
                    {
                        PatternName = Path.GetFileNameWithoutExtension(zipPath),
                        DesignerName = "Unknown",
                        SourcePath = zipPath,
                        SourceType = SourceType.Zip,
                        ScanError = $"Import failed: {ex.Message}"
                    });
                }
            }

            // Phase 2: Batch-import clean designs
            var imported = 0;
            if (cleanItems.Count > 0)
            {
                using var db = await _dbFactory.CreateDbContextAsync();
                var currentCount = await db.DesignEntries.CountAsync();
                // The cap applies to the total row count, not to this batch: with 3 rows stored,
                // remaining is 2; with 7 stored, Math.Max yields 0 instead of -2, so every clean
                // item is rejected.
                var remaining = Math.Max(0, 5 - currentCount);
                // Every stored pattern name is loaded into a HashSet whose default string
                // comparison is ordinal and case-sensitive, so names differing only in case both
                // pass.
                var existingNames = (await db.DesignEntries.Select(d => d.PatternName).ToListAsync()).ToHashSet();

                foreach (var item in cleanItems)
                {
                    // Because inserted names are added to the set below, a second design with the
                    // same name in this batch is also routed to review as already imported.
                    if (existingNames.Contains(item.PatternName))
                    {
                        item.AlreadyImported = true;
                        problemItems.Add(item);
                        continue;
                    }

                    // The duplicate check runs first, so duplicates never use up the cap and are
                    // reported as already imported, not as over the limit.
                    if (imported >= remaining)
                    {
                        item.ScanError = "Trial limit reached (5 designs).";
                        problemItems.Add(item);
                        continue;
                    }

                    db.DesignEntries.Add(new DesignEntry
                    {
                        PatternName = item.PatternName,
                        EmbeddedName = item.EmbeddedName,
                        DesignerName = item.DesignerName,
                        ProductCode = item.ProductCode,
                        Copyright = item.Copyright,
                        Vendor = item.Vendor,
                        Website = item.Website,
                        HasVideo = item.HasVideo,
                        PreviewImagePath = item.PreviewImagePath,
                        SourcePath = item.SourcePath,
                        SourceType = item.SourceType,
                    });
                    existingNames.Add(item.PatternName);
                    imported++;
                }

                // One save for the whole batch; if it throws, the exception leaves
                // QuickImportAsync and the scan page, design list and notification steps never
                // run.
                await db.SaveChangesAsync();
            }

            // Phase 3: Route problem items to Scan page
            if (problemItems.Count > 0)
            {
                // Items are appended without clearing the collection, so earlier scan page entries
                // remain alongside these.
                foreach (var item in problemItems)
                    _scanPageViewModel.ScannedDesigns.Add(
                        new ScannedDesignItem(item, _settingsService.GetSourceDirectory()));
                // Navigation to the scan page happens only when at least one item needs review.
                _navigationService.Navigate(typeof(ScanPage));
            }

            // Phase 4: Refresh design list
            if (imported > 0)
                _designListViewModel.LoadDesignsCommand.Execute(null);

            // Phase 5: Notification
            if (imported > 0 && problemItems.Count == 0)
                _notificationService.Show("Import Complete",
                    $"Imported {imported} design{(imported == 1 ? "" : "s")}.",
                    NotificationType.Success, TimeSpan.FromSeconds(4));
            else if (imported > 0 && problemItems.Count > 0)
                _notificationService.Show("Import Partial",
                    $"Imported {imported} design{(imported == 1 ? "" : "s")}, {problemItems.Count} need review.",
                    NotificationType.Warning, TimeSpan.FromSeconds(5));
            else if (problemItems.Count > 0)
                _notificationService.Show("Import Needs Review",
                    $"{problemItems.Count} item{(problemItems.Count == 1 ? "" : "s")} need review on the Scan page.",
                    NotificationType.Warning, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Copies without overwriting, picking a free name: if "rose.zip" exists it tries
        /// "rose_2.zip", "rose_3.zip" and so on up to "rose_999.zip", then throws an IOException
        /// that the caller turns into a review item. A zip already inside scanDir is therefore
        /// copied again under a suffixed name.
        /// </summary>
        private static string CopyToScanDirectory(string zipPath, string scanDir)
        {
            var name = Path.GetFileNameWithoutExtension(zipPath);
            var ext = Path.GetExtension(zipPath);
            var dest = Path.Combine(scanDir, name + ext);
            if (!File.Exists(dest))
            {
                File.Copy(zipPath, dest);
                return dest;
            }
            for (int i = 2; i < 1000; i++)
            {
                dest = Path.Combine(scanDir, $"{name}_{i}{ext}");
                if (!File.Exists(dest))
                {
                    File.Copy(zipPath, dest);
                    return dest;
                }
            }
            throw new IOException($"Too many copies of {name}{ext} in scan directory.");
        }
    }
}
