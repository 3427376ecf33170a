/*
 * A design in the local library, with its descriptive metadata, where its preview and source came
 * from, its link to a Wix item and its upload state. Tags attach through DesignTag rows.
 */
namespace telmerel.PantographManager.Models;

public class DesignEntry
{
    public int Id { get; set; }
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
    public string? WixMediaUrl { get; set; }
    public string? WixItemId { get; set; }
    public UploadStatus UploadStatus { get; set; }
    public DateTime? UploadedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastSyncedAt { get; set; }
    /// <summary>
    /// SHA-256 hex of the mapped Wix fields as last pulled or pushed. A pull that computes a
    /// different hash treats the Wix item as changed.
    /// </summary>
    public string? WixDataHash { get; set; }
    public DateTime? LocalModifiedAt { get; set; }
    public ICollection<DesignTag> DesignTags { get; set; } = [];
}
