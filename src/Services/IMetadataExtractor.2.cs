using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services;

public interface IMetadataExtractor
{
    /// <summary>
    /// Stream overloads let callers read entries straight from zip archives without extracting
    /// them.
    /// </summary>
    DesignMetadata ExtractFromSsd(Stream stream);
    DesignMetadata ExtractFromQli(Stream stream);
    DesignMetadata ExtractFromSsd(string filePath);
}
