using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace telmerel.PantographManager.Services;

public class MigrationService : IMigrationService
{
    /// <summary>
    /// This is the per-user local application data folder, which holds the database and the JSON
    /// settings files.
    /// </summary>
    private static readonly string AppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telmerel.PantographManager");

    private static readonly string DbPath = Path.Combine(AppDataDir, "pantographmanager.db");

    private readonly ISettingsService _settingsService;
    private readonly ILogger<MigrationService> _logger;

    public MigrationService(ISettingsService settingsService, ILogger<MigrationService> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    public async Task ExportBundleAsync(string outputFilePath, IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        var sourceDir = _settingsService.GetSourceDirectory();
        // Export requires an existing source directory and throws before creating the output file
        // if it is missing.
        if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
            throw new InvalidOperationException("Source directory is not configured or does not exist.");

        progress?.Report(new MigrationProgress("Preparing export...", 0));

        var designFiles = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
        // The three extra steps are the manifest, the database and the settings, so 10 design
        // files give 13 steps, and the first report after the manifest is 1/13 ≈ 7.7%.
        var totalSteps = designFiles.Length + 3;
        int currentStep = 0;

        // FileMode.Create replaces any existing file at the output path. The archive is disposed
        // before the stream, which writes the zip's central directory.
        using var zipStream = new FileStream(outputFilePath, FileMode.Create);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create);

        // 1. Manifest
        var manifest = new { Version = 1, Created = DateTime.UtcNow.ToString("o") };
        var manifestEntry = archive.CreateEntry("manifest.json");
        // The writer is disposed before the next entry is created, because an archive in Create
        // mode allows only one open entry stream at a time.
        await using (var writer = new StreamWriter(manifestEntry.Open()))
            await writer.WriteAsync(JsonSerializer.Serialize(manifest));

        currentStep++;
        progress?.Report(new MigrationProgress("Exporting database...", (double)currentStep / totalSteps * 100));

        // 2. Database - copy first to avoid sharing violation with live app
        if (File.Exists(DbPath))
        {
            // A GUID in the temp file name keeps concurrent exports from colliding, and the
            // finally block deletes the copy while ignoring any delete failure.
            var dbTempPath = Path.Combine(Path.GetTempPath(), $"pm_export_{Guid.NewGuid()}.db");
            try
            {
                File.Copy(DbPath, dbTempPath, overwrite: true);
                archive.CreateEntryFromFile(dbTempPath, "db/pantographmanager.db");
            }
            finally
            {
                try { File.Delete(dbTempPath); } catch { }
            }
        }

        currentStep++;
        progress?.Report(new MigrationProgress("Exporting settings...", (double)currentStep / totalSteps * 100));

        // 3. Settings & credentials
        foreach (var file in new[] { "credentials.json", "settings.json", "fieldmapping.json" })
        {
            var fp = Path.Combine(AppDataDir, file);
            if (File.Exists(fp))
                archive.CreateEntryFromFile(fp, $"settings/{file}");
        }

        // This step is counted without a report, and the first design-file report shows it.
        currentStep++;

        // 4. Design files
        foreach (var file in designFiles)
        {
            // Cancellation is checked only between design files, not during the manifest, database
            // or settings steps.
            ct.ThrowIfCancellationRequested();
            var relativePath = Path.GetRelativePath(sourceDir, file);
            progress?.Report(new MigrationProgress("Exporting: " + relativePath, (double)currentStep / totalSteps * 100));
            // Zip entry names use forward slashes, so a bundle made on Windows unpacks into
            // folders elsewhere too.
            archive.CreateEntryFromFile(file, $"designs/{relativePath.Replace(Path.DirectorySeparatorChar, '/')}");
            currentStep++;
        }

        progress?.Report(new MigrationProgress("Export complete!", 100));
    }

    public async Task ImportBundleAsync(string bundleFilePath, string newSourceDirectory,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        progress?.Report(new MigrationProgress("Opening bundle...", 0));

        using var zipStream = new FileStream(bundleFilePath, FileMode.Open, FileAccess.Read);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);

        // The denominator counts every entry, including the manifest, database and settings
        // entries.
        var totalFiles = archive.Entries.Count;
        var extracted = 0;

        // 1. Extract design files
        Directory.CreateDirectory(newSourceDirectory);
        // The trailing separator stops a sibling such as "/data/designs2" from passing the prefix
        // check for "/data/designs".
        var rootPath = Path.GetFullPath(newSourceDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Directory entries have an empty Name and are skipped, because their folders are created
        // from the file paths.
        foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith("designs/") && !string.IsNullOrEmpty(e.Name)))
        {
            ct.ThrowIfCancellationRequested();

            var relativePath = entry.FullName["designs/".Length..];
            var destPath = Path.Combine(newSourceDirectory, relativePath);
            // Entries whose resolved path leaves the new source directory, for example through
            // "../", are silently skipped.
            if (!Path.GetFullPath(destPath).StartsWith(rootPath, StringComparison.Ordinal))
                continue;
            var destDir = Path.GetDirectoryName(destPath)!;
            Directory.CreateDirectory(destDir);

            entry.ExtractToFile(destPath, overwrite: true);
            extracted++;
            progress?.Report(new MigrationProgress("Extracting: " + relativePath, (double)extracted / totalFiles * 100));
        }

        // 2. Extract settings & credentials
        progress?.Report(new MigrationProgress("Restoring settings...", 80));
        Directory.CreateDirectory(AppDataDir);
        foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith("settings/") && !string.IsNullOrEmpty(e.Name)))
        {
            // Only the entry's file name is used, so any subfolders under settings/ are flattened
            // into the app data folder.
            var destPath = Path.Combine(AppDataDir, entry.Name);
            entry.ExtractToFile(destPath, overwrite: true);
        }

        // 3. Restore database
        progress?.Report(new MigrationProgress("Restoring database...", 90));
        var dbEntry = archive.GetEntry("db/pantographmanager.db");
        if (dbEntry is not null)
            dbEntry.ExtractToFile(DbPath, overwrite: true);

        // 4. Update source directory in settings to the new path
        _settingsService.SetSourceDirectory(newSourceDirectory);

        // 5. Normalize path separators in the database (e.g. Windows-exported paths on Linux/macOS)
        progress?.Report(new MigrationProgress("Normalizing paths...", 95));
        // This has to run after the database is restored, since it edits the file just written.
        await NormalizePathSeparatorsAsync(ct);

        progress?.Report(new MigrationProgress("Import complete! Please restart the app.", 100));
    }

    private static async Task NormalizePathSeparatorsAsync(CancellationToken ct)
    {
        if (!File.Exists(DbPath)) return;

        // Invert the current OS separator to the wrong one, then replace it with the right one
        char wrongSeparator = Path.DirectorySeparatorChar == '/' ? '\\' : '/';
        char rightSeparator = Path.DirectorySeparatorChar;

        await using var conn = new SqliteConnection("Data Source=" + DbPath);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Only rows where either path contains the wrong separator are updated. In SQLite, REPLACE
        // on a NULL column stays NULL.
        cmd.CommandText = @"UPDATE DesignEntries
SET SourcePath = REPLACE(SourcePath, @wrong, @right),
    PreviewImagePath = REPLACE(PreviewImagePath, @wrong, @right)
WHERE SourcePath LIKE '%' || @wrong || '%'
   OR PreviewImagePath LIKE '%' || @wrong || '%'";
        cmd.Parameters.AddWithValue("@wrong", wrongSeparator.ToString());
        cmd.Parameters.AddWithValue("@right", rightSeparator.ToString());

        await cmd.ExecuteNonQueryAsync(ct);
    }
}
