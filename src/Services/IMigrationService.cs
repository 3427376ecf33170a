namespace telmerel.PantographManager.Services;

public interface IMigrationService
{
    /// <summary>
    /// Exports all settings, design data, and the database as a zip bundle, one file for moving
    /// the whole catalogue to another machine.
    /// </summary>
    Task ExportBundleAsync(string outputFilePath, IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Imports a bundle, restoring settings, files, and database to the current device.
    /// Updates the source directory to the new location, onto which the bundle's source paths
    /// are remapped.
    /// </summary>
    Task ImportBundleAsync(string bundleFilePath, string newSourceDirectory,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);
}
