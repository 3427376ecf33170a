namespace telmerel.PantographManager.Services;

/// <summary>
/// A design name split by NameParser; DesignerName is "Unknown" when no known designer ends it.
/// </summary>
public record ParsedDesignName(string PatternName, string DesignerName, string? ProductCode, string? Variant);
