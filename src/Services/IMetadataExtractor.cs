namespace telmerel.PantographManager.Services;

/// <summary>
/// Stream overloads let callers read entries straight from zip archives without extracting them.
/// </summary>
public interface IMetadataExtractor
{
    /// <summary>
    /// Extracts the embedded design name and comment from an SSD stream.
    /// Returns null if the stream does not contain recognizable metadata.
    /// </summary>
    DesignMetadata? ExtractFromSsd(Stream stream);

    /// <summary>
    /// Extracts the embedded design name and comment from an SSD file.
    /// Returns null if the file does not contain recognizable metadata.
    /// </summary>
    DesignMetadata? ExtractFromSsd(string filePath);

    /// <summary>
    /// Extracts the embedded design name and comment from a QLI stream.
    /// </summary>
    DesignMetadata? ExtractFromQli(Stream stream);
}
