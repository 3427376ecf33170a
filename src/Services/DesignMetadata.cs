/*
 * Carries the details read for one design; only PatternName is required.
 */
namespace telmerel.PantographManager.Services;

public record DesignMetadata(
    string? EmbeddedName,
    string PatternName,
    string? DesignerName,
    string? ProductCode,
    string? Copyright,
    string? Vendor,
    string? Website
);
