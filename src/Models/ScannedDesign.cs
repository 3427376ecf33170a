/*
 * What a scan found for one design. It has the same descriptive and source fields as DesignEntry,
 * without its id, tags, upload or Wix sync state, plus an AlreadyImported flag and an optional
 * ScanError message.
 */
namespace telmerel.PantographManager.Models;

/// <summary>DTO for scan results — not persisted until user confirms.</summary>
public class ScannedDesign
{
    public string EmbeddedName { get; set; } = string.Empty;
    public string PatternName { get; set; } = string.Empty;
    public string DesignerName { get; set; } = string.Empty;
    public string PreviewImagePath { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string? ProductCode { get; set; }
    public string? Copyright { get; set; }
    public string? Vendor { get; set; }
    public string? Website { get; set; }
    public bool HasVideo { get; set; }
    public SourceType SourceType { get; set; }
    public bool AlreadyImported { get; set; }
    public string? ScanError { get; set; }
}
