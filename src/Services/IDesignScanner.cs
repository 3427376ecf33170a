/*
 * Declares design discovery: directory scans that return a list or an enumerable, zip file scans,
 * and listing the image paths within a source.
 */
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services;

public interface IDesignScanner
{
    Task<List<ScannedDesign>> ScanDirectoryAsync(string path, IProgress<string>? progress = null, CancellationToken cancellationToken = default);

    Task<IEnumerable<ScannedDesign>> ScanDirectoryStreamAsync(string path, IProgress<string>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the directory scans, this takes no progress reporter.
    /// </summary>
    Task<List<ScannedDesign>> ScanZipFileAsync(string zipPath, CancellationToken ct = default);

    List<string> ListImagesInSource(string sourcePath, SourceType sourceType);
}
