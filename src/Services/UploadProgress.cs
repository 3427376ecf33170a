namespace telmerel.PantographManager.Services;

/// <summary>
/// Progress of an upload batch; CurrentItem is the pattern name of the design being uploaded.
/// </summary>
public record UploadProgress(int Completed, int Total, string CurrentItem, string Status);
