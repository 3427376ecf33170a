namespace telmerel.PantographManager.Models;

public enum SourceType
{
    /// <summary>
    /// Numeric values are explicit so stored designs keep their meaning if members are reordered.
    /// </summary>
    Zip = 0,
    Directory = 1
}

public enum UploadStatus
{
    /// <summary>
    /// Explicit values keep persisted upload states stable; zero is the default for new entries.
    /// </summary>
    NotUploaded = 0,
    Uploading = 1,
    Uploaded = 2,
    Failed = 3,
    OutOfSync = 4
}
