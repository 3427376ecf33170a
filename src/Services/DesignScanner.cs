/*
 * Scans a root folder for pantograph designs, turning each subfolder and each top-level zip into
 * ScannedDesign entries built from .ssd metadata, with names parsed from folder, file or entry
 * names as the fallback. The stream method reads the existing pattern names from the database up
 * front. It then returns a lazy iterator that scans directories first and zips second as the
 * caller enumerates, dropping later designs whose pattern name was already yielded. Permission,
 * I/O and, for zips, invalid-archive errors on one source become an entry carrying ScanError
 * instead of stopping the scan. Zip previews are extracted to a shared temp folder, while folder
 * previews and the Images-folder fallback are stored relative to the root.
 */
using System.IO;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Helpers;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services;

public class DesignScanner : IDesignScanner
{
    /// <summary>
    /// The order sets priority in FindPreviewImage and FindPreviewInImagesFolder, so a .png is
    /// picked over a .jpg in the same folder.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp" };

    private readonly IMetadataExtractor _metadataExtractor;
    private readonly INameParser _nameParser;
    /// <summary>
    /// Each public scan creates its own context and disposes it before any design is enumerated, so
    /// only the loaded name set outlives it.
    /// </summary>
    private readonly IDbContextFactory<PantographDbContext> _dbFactory;
    private readonly ILogger<DesignScanner> _logger;

    public DesignScanner(
        IMetadataExtractor metadataExtractor,
        INameParser nameParser,
        IDbContextFactory<PantographDbContext> dbFactory,
        ILogger<DesignScanner> logger)
    {
        _metadataExtractor = metadataExtractor;
        _nameParser = nameParser;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// Drains the lazy stream, which is where the file scanning actually runs, then sorts by
    /// PatternName with the default comparer; error entries are sorted in with the designs.
    /// </summary>
    public async Task<List<ScannedDesign>> ScanDirectoryAsync(
        string path,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var results = new List<ScannedDesign>();
        foreach (var item in await ScanDirectoryStreamAsync(path, progress, cancellationToken))
            results.Add(item);
        return results.OrderBy(r => r.PatternName).ToList();
    }

    /// <summary>
    /// Only the database read is asynchronous; directory and zip scanning run synchronously on
    /// whichever thread enumerates the returned sequence, one source at a time.
    /// </summary>
    public async Task<System.Collections.Generic.IEnumerable<ScannedDesign>> ScanDirectoryStreamAsync(
        string path,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Case-insensitive, so "Rose" from a folder and "ROSE" from a zip yield only the first one
        // met.
        var seenPatternNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // AlreadyImported is decided by an exact, case-sensitive match against these names.
        var existingPatternNames = (await db.DesignEntries.Select(d => d.PatternName).ToListAsync(cancellationToken)).ToHashSet();

        // Only top-level folders are taken; "Images" is skipped because it holds the fallback
        // previews that FindPreviewInImagesFolder searches.
        var directories = Directory.GetDirectories(path)
            .Where(d => !Path.GetFileName(d).Equals("Images", StringComparison.OrdinalIgnoreCase)
                     && !Path.GetFileName(d).StartsWith("__MACOSX"));

        // The context is disposed when this method returns, which is fine because the names were
        // already copied into memory.
        return EnumerateSources(path, progress, seenPatternNames, existingPatternNames, directories, cancellationToken);
    }

    /// <summary>
    /// Directories are scanned before zips, so on a pattern-name clash the folder's design wins. C#
    /// forbids yield return inside a try that has a catch, so each source's outcome is captured in
    /// locals and yielded after the try.
    /// </summary>
    private IEnumerable<ScannedDesign> EnumerateSources(
        string path,
        IProgress<string>? progress,
        HashSet<string> seenPatternNames,
        HashSet<string> existingPatternNames,
        System.Collections.Generic.IEnumerable<string> directories,
        CancellationToken cancellationToken)
    {
        foreach (var dir in directories)
        {
            // Cancellation is checked only between sources; once a source has started, it finishes
            // before the OperationCanceledException surfaces.
            cancellationToken.ThrowIfCancellationRequested();

            List<ScannedDesign>? designs = null;
            ScannedDesign? errorResult = null;

            try
            {
                progress?.Report("Scanning directory: " + Path.GetFileName(dir));
                // Exceptions other than the two caught below propagate and end the whole
                // enumeration.
                designs = ScanDirectory(dir, path, existingPatternNames);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                _logger.LogWarning(ex, "Permission error scanning directory: {Dir}", dir);
                // The error entry is named after the folder and bypasses seenPatternNames, so it
                // is always yielded.
                errorResult = new ScannedDesign
                {
                    PatternName = Path.GetFileName(dir),
                    DesignerName = "Unknown",
                    SourcePath = Path.GetRelativePath(path, dir),
                    SourceType = SourceType.Directory,
                    ScanError = $"Permission denied: {ex.Message}"
                };
            }

            if (designs is not null)
            {
                foreach (var design in designs)
                {
                    // Add returns false for a name already yielded, silently dropping the later
                    // duplicate.
                    if (seenPatternNames.Add(design.PatternName))
                        yield return design;
                }
            }
            else if (errorResult is not null)
            {
                yield return errorResult;
            }
        }

        // Only zips directly in the root are scanned; zips inside subfolders are not opened.
        var zipFiles = Directory.GetFiles(path, "*.zip");
        foreach (var zip in zipFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var zipName = Path.GetFileName(zip);

            progress?.Report("Scanning zip: " + zipName);

            List<ScannedDesign>? designs = null;
            ScannedDesign? errorResult = null;

            try
            {
                // InvalidDataException is what a corrupt or non-zip archive raises when
                // ZipFile.OpenRead reads it.
                designs = ScanZip(zip, path, existingPatternNames);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidDataException)
            {
                _logger.LogWarning(ex, "Error scanning zip: {Zip}", zip);
                errorResult = new ScannedDesign
                {
                    PatternName = Path.GetFileNameWithoutExtension(zipName),
                    DesignerName = "Unknown",
                    SourcePath = Path.GetRelativePath(path, zip),
                    SourceType = SourceType.Zip,
                    ScanError = $"Cannot read: {ex.Message}"
                };
            }

            if (designs is not null)
            {
                foreach (var design in designs)
                {
                    if (seenPatternNames.Add(design.PatternName))
                        yield return design;
                }
            }
            else if (errorResult is not null)
            {
                yield return errorResult;
            }
        }

        // Reported only when the caller enumerates to the end; stopping early or cancelling skips
        // it.
        progress?.Report("Scan complete.");
    }

    /// <summary>
    /// Produces exactly one design per folder. Only the first .ssd directly in the folder is read,
    /// and any metadata field it supplies overrides the parsed folder name.
    /// </summary>
    private List<ScannedDesign> ScanDirectory(string dir, string rootPath, HashSet<string> existingPatternNames)
    {
        var results = new List<ScannedDesign>();

        var ssdFiles = Directory.GetFiles(dir, "*.ssd", SearchOption.TopDirectoryOnly);
        var ssdFile = ssdFiles.FirstOrDefault();
        DesignMetadata? metadata = ssdFile != null ? _metadataExtractor.ExtractFromSsd(ssdFile) : null;

        var dirName = Path.GetFileName(dir);
        var parsedDirName = _nameParser.Parse(dirName);

        // The folder's own top-level images take priority; the root's Images folder is searched
        // only when the folder has none.
        var previewImagePath = FindPreviewImage(dir);
        if (previewImagePath == null)
            previewImagePath = FindPreviewInImagesFolder(rootPath, metadata?.PatternName ?? parsedDirName.PatternName);

        // Unlike the .ssd and preview lookups, the video search recurses into subfolders.
        var mp4Files = Directory.GetFiles(dir, "*.mp4", SearchOption.AllDirectories);
        var hasVideo = mp4Files.Length > 0;

        var patternName = metadata?.PatternName ?? parsedDirName.PatternName;
        // SourcePath is relative to the root; for example, root "C:\Designs" and folder
        // "C:\Designs\Rose" give "Rose".
        results.Add(new ScannedDesign
        {
            PatternName = patternName,
            EmbeddedName = metadata?.EmbeddedName ?? string.Empty,
            DesignerName = metadata?.DesignerName ?? parsedDirName.DesignerName,
            ProductCode = metadata?.ProductCode ?? parsedDirName.ProductCode,
            Copyright = metadata?.Copyright,
            Vendor = metadata?.Vendor,
            Website = metadata?.Website,
            HasVideo = hasVideo,
            PreviewImagePath = PathResolver.MakeRelative(previewImagePath ?? string.Empty, rootPath),
            SourcePath = Path.GetRelativePath(rootPath, dir),
            SourceType = SourceType.Directory,
            AlreadyImported = existingPatternNames.Contains(patternName)
        });

        return results;
    }

    /// <summary>
    /// Scans one archive on its own, with the zip's containing folder as the root, so SourcePath is
    /// just the zip file name. There is no de-duplication and no error capture here, so read
    /// failures reach the caller.
    /// </summary>
    public async Task<List<ScannedDesign>> ScanZipFileAsync(string zipPath, CancellationToken ct = default)
    {
        using var db = await _dbFactory.CreateDbContextAsync(ct);
        var existingPatternNames = (await db.DesignEntries.Select(d => d.PatternName).ToListAsync(ct)).ToHashSet();
        var rootPath = Path.GetDirectoryName(zipPath)!;
        return ScanZip(zipPath, rootPath, existingPatternNames);
    }

    /// <summary>
    /// For folders the search recurses through subfolders. For zips it expects the
    /// "archive|subfolder" shape that ScanZip builds, with the archive part resolvable by
    /// File.Exists.
    /// </summary>
    public List<string> ListImagesInSource(string sourcePath, SourceType sourceType)
    {
        if (sourceType == SourceType.Directory)
        {
            if (!Directory.Exists(sourcePath)) return new List<string>();
            return ImageExtensions.SelectMany(ext => Directory.GetFiles(sourcePath, $"*{ext}", SearchOption.AllDirectories)).ToList();
        }
        else
        {
            // Splits at the first pipe only; "set.zip|Floral/Rose" gives subDir "Floral/Rose",
            // while "set.zip" alone gives null and lists images from the whole archive.
            var parts = sourcePath.Split('|', 2);
            var zipPath = parts[0];
            var subDir = parts.Length > 1 ? parts[1] : null;
            
            if (!File.Exists(zipPath)) return new List<string>();
            
            // Any failure opening or reading the archive returns an empty list instead of
            // throwing.
            try
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
                var imageEntries = archive.Entries
                    .Where(e => !e.FullName.Contains("__MACOSX") && !string.IsNullOrEmpty(e.Name))
                    .Where(e => ImageExtensions.Any(ext => e.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));

                if (subDir != null)
                {
                    // A case-sensitive prefix match on the subfolder with its slash, so a
                    // subfolder whose name extends another's does not match.
                    imageEntries = imageEntries.Where(e => e.FullName.StartsWith(subDir == "" ? "" : subDir + "/"));
                }
                
                // The same temp folder and naming scheme as ExtractPreviewToTemp, so both write
                // over the same files.
                var tempDir = Path.Combine(Path.GetTempPath(), "telmerel.PantographManager", "previews");
                Directory.CreateDirectory(tempDir);
                var results = new List<string>();
                
                foreach (var entry in imageEntries)
                {
                    // Named after the entry's whole path, so entries sharing a file name in
                    // different folders get their own temp files, and extracted anew each time so
                    // a changed archive is not shown from an older copy.
                    var tempPath = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(zipPath) + "_" + entry.FullName.Replace('/', '_').Replace('\\', '_'));
                    // A failed extraction skips only that image; the rest are still listed.
                    try { entry.ExtractToFile(tempPath, overwrite: true); } catch { continue; }
                    results.Add(tempPath);
                }
                
                return results;
            }
            catch { return new List<string>(); }
        }
    }

    /// <summary>
    /// An archive with several .ssd entries yields one design per entry, scoped to that entry's
    /// folder. With zero or one .ssd entry, the whole archive is one design.
    /// </summary>
    private List<ScannedDesign> ScanZip(string zipPath, string rootPath, HashSet<string> existingPatternNames)
    {
        var results = new List<ScannedDesign>();
        using var archive = ZipFile.OpenRead(zipPath);

        var ssdEntries = archive.Entries
            .Where(e => e.Name.EndsWith(".ssd", StringComparison.OrdinalIgnoreCase)
                     && !e.FullName.Contains("__MACOSX"))
            .ToList();

        // A single .ssd, nested or not, takes the whole-archive branch.
        if (ssdEntries.Count > 1)
        {
            foreach (var entry in ssdEntries)
            {
                // "Floral/Rose/Rose.ssd" gives "Floral/Rose" and a root-level "Rose.ssd" gives "".
                // Two .ssd files in one folder therefore share the preview, video flag and
                // SourcePath.
                var subDir = Path.GetDirectoryName(entry.FullName)?.Replace('\\', '/') ?? "";
                var metadata = ExtractMetadataFromZipEntry(entry);
                // Parses the .ssd file name, not its folder's name.
                var parsedEntryName = _nameParser.Parse(entry.Name);

                var previewImage = FindPreviewImageInZipSubdir(archive, subDir);
                
                // An empty subDir turns the prefix into "", so a root-level .ssd counts videos
                // anywhere in the archive.
                var hasVideo = archive.Entries.Any(e => e.FullName.StartsWith(subDir == "" ? "" : subDir + "/") && e.Name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase));
                
                // For example, "Packs/set.zip|Floral/Rose", which ListImagesInSource splits back
                // at the pipe.
                var combinedSourcePath = Path.GetRelativePath(rootPath, zipPath) + "|" + subDir;

                // Repeated names within one archive are all returned here; EnumerateSources drops
                // the later ones.
                var patternName = metadata?.PatternName ?? parsedEntryName.PatternName;
                // This branch has no Images-folder fallback, so PreviewImagePath is the absolute
                // temp path or empty.
                results.Add(new ScannedDesign
                {
                    PatternName = patternName,
                    EmbeddedName = metadata?.EmbeddedName ?? string.Empty,
                    DesignerName = metadata?.DesignerName ?? parsedEntryName.DesignerName,
                    ProductCode = metadata?.ProductCode ?? parsedEntryName.ProductCode,
                    Copyright = metadata?.Copyright,
                    Vendor = metadata?.Vendor,
                    Website = metadata?.Website,
                    HasVideo = hasVideo,
                    PreviewImagePath = ExtractPreviewToTemp(archive, previewImage, zipPath),
                    SourcePath = combinedSourcePath,
                    SourceType = SourceType.Zip,
                    AlreadyImported = existingPatternNames.Contains(patternName)
                });
            }
        }
        else
        {
            // With no .ssd entry, metadata stays null and every field comes from the parsed zip
            // file name.
            var ssdEntry = ssdEntries.FirstOrDefault();
            var metadata = ssdEntry != null ? ExtractMetadataFromZipEntry(ssdEntry) : null;

            var zipFileName = Path.GetFileName(zipPath);
            var parsedZipName = _nameParser.Parse(zipFileName);

            // Takes the first image in archive entry order from any folder, with no extension
            // priority.
            var previewImageEntry = FindPreviewImageEntryInZip(archive);
            var hasVideo = archive.Entries.Any(e =>
                e.Name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) &&
                !e.FullName.Contains("__MACOSX"));

            var previewImagePath = ExtractPreviewToTemp(archive, previewImageEntry, zipPath);
            // Empty covers both "no image" and "extraction failed", and either one triggers the
            // Images-folder fallback.
            if (string.IsNullOrEmpty(previewImagePath))
            {
                var fallback = FindPreviewInImagesFolder(rootPath, metadata?.PatternName ?? parsedZipName.PatternName);
                // The result is mixed: an absolute temp path for an extracted preview, or a
                // root-relative path for the fallback.
                previewImagePath = fallback != null ? PathResolver.MakeRelative(fallback, rootPath) : null;
            }

            var patternName = metadata?.PatternName ?? parsedZipName.PatternName;
            results.Add(new ScannedDesign
            {
                PatternName = patternName,
                EmbeddedName = metadata?.EmbeddedName ?? string.Empty,
                DesignerName = metadata?.DesignerName ?? parsedZipName.DesignerName,
                ProductCode = metadata?.ProductCode ?? parsedZipName.ProductCode,
                Copyright = metadata?.Copyright,
                Vendor = metadata?.Vendor,
                Website = metadata?.Website,
                HasVideo = hasVideo,
                PreviewImagePath = previewImagePath ?? string.Empty,
                SourcePath = Path.GetRelativePath(rootPath, zipPath),
                SourceType = SourceType.Zip,
                AlreadyImported = existingPatternNames.Contains(patternName)
            });
        }

        return results;
    }

    /// <summary>
    /// Any failure reading the entry gives null, so that design falls back to its parsed name
    /// instead of failing the whole archive.
    /// </summary>
    private DesignMetadata? ExtractMetadataFromZipEntry(ZipArchiveEntry entry)
    {
        try
        {
            using var entryStream = entry.Open();
            return _metadataExtractor.ExtractFromSsd(entryStream);
        }
        catch
        {
            return null;
        }
    }

    private static ZipArchiveEntry? FindPreviewImageEntryInZip(ZipArchive archive)
    {
        return archive.Entries
            .Where(e => !e.FullName.Contains("__MACOSX"))
            .FirstOrDefault(e => ImageExtensions.Any(ext =>
                e.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The prefix match is case-sensitive, and the trailing slash keeps "Rose" from matching
    /// "Roses/"; an empty subDir matches every entry.
    /// </summary>
    private static ZipArchiveEntry? FindPreviewImageInZipSubdir(ZipArchive archive, string subDir)
    {
        return archive.Entries
            .Where(e => e.FullName.StartsWith(subDir == "" ? "" : subDir + "/") && !e.FullName.Contains("__MACOSX"))
            .FirstOrDefault(e => ImageExtensions.Any(ext =>
                e.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Extracts into a shared temp folder as "&lt;zip name&gt;_&lt;entry path&gt;", with the
    /// entry's folders joined by underscores, overwriting an earlier copy.
    /// </summary>
    private static string? ExtractPreviewToTemp(ZipArchive archive, ZipArchiveEntry? imageEntry, string zipPath)
    {
        // Returns empty rather than null, which is why callers test with IsNullOrEmpty.
        if (imageEntry == null)
            return string.Empty;

        var tempDir = Path.Combine(Path.GetTempPath(), "telmerel.PantographManager", "previews");
        Directory.CreateDirectory(tempDir);

        var tempPath = Path.Combine(tempDir,
            Path.GetFileNameWithoutExtension(zipPath) + "_" + imageEntry.FullName.Replace('/', '_').Replace('\\', '_'));

        // An extraction failure also gives empty, the same as having no image.
        try
        {
            imageEntry.ExtractToFile(tempPath, overwrite: true);
        }
        catch
        {
            return string.Empty;
        }

        return tempPath;
    }

    /// <summary>
    /// Extension order beats file order: any .png wins over every .jpg; within one extension, the
    /// first file GetFiles returns is used.
    /// </summary>
    private static string? FindPreviewImage(string directory)
    {
        foreach (var ext in ImageExtensions)
        {
            var files = Directory.GetFiles(directory, "*" + ext, SearchOption.TopDirectoryOnly);
            if (files.Length > 0)
                return files[0];
        }
        return null;
    }

    /// <summary>
    /// A case-insensitive substring match, so "Rose" matches both "rose.png" and "Primrose
    /// Border.jpg". Because extensions are tried in order, a .png containing the name beats an
    /// exact .jpg match.
    /// </summary>
    private static string? FindPreviewInImagesFolder(string rootPath, string patternName)
    {
        var imagesDir = Path.Combine(rootPath, "Images");
        if (!Directory.Exists(imagesDir))
            return null;

        foreach (var ext in ImageExtensions)
        {
            var match = Directory.GetFiles(imagesDir, "*" + ext)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f)
                    .Contains(patternName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match;
        }
        return null;
    }
}
