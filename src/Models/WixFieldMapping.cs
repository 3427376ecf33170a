/*
 * Names the Wix collection field that receives each local value. WixSyncService reads and writes
 * items under these keys and skips alt text when ImageAltText is empty.
 */
namespace telmerel.PantographManager.Models;

public class WixFieldMapping
{
    public string PatternName { get; set; } = string.Empty;
    public string Designer { get; set; } = string.Empty;
    public string MainImage { get; set; } = string.Empty;
    public string ImageAltText { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;
}
