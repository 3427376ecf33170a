namespace telmerel.PantographManager.Services;

public interface IMigrationService
{
    /// <summary>
    /// Writes the whole catalogue to one bundle file for moving to another machine.
    /// </summary>
    Task ExportBundleAsync(
        string outputFilePath,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Source paths in the bundle are remapped onto the new directory given here.
    /// </summary>
    Task ImportBundleAsync(
        string bundleFilePath,
        string newSourceDirectory,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default);
}
