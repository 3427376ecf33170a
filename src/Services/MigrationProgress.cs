namespace telmerel.PantographManager.Services;

/// <summary>
/// Progress of a bundle export or import; PercentComplete runs from 0 to 100.
/// </summary>
public record MigrationProgress(string Status, double PercentComplete);
