using System.IO;
using System.Text.RegularExpressions;

namespace telmerel.PantographManager.Services;

public partial class NameParser : INameParser
{
    // Matches a product code at the beginning of a name: e.g. "ABC12345" from "ABC12345-Pattern Name"
    [GeneratedRegex(@"^([A-Z]{2,4}\d{5,6})[- ](.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex ProductCodeRegex();

    // Matches variant suffixes like "Pattern Name (two-nose right)"
    [GeneratedRegex(@"^(.+?)\s*\(([^)]+)\)\s*$")]
    private static partial Regex VariantRegex();

    // Matches version suffixes like "_1_1_2" or "_1_1_0_X_GG"
    [GeneratedRegex(@"_(\d+)(_\d+)*(_X_\w+)?$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionSuffixRegex();

    private readonly List<string> _knownDesigners = ["MQC"];

    public IReadOnlyList<string> KnownDesigners => _knownDesigners.AsReadOnly();

    public void AddDesigner(string name)
    {
        // Names are compared ignoring case, so adding "mqc" after "MQC" has no effect.
        if (!_knownDesigners.Contains(name, StringComparer.OrdinalIgnoreCase))
            _knownDesigners.Add(name);
    }

    /// <summary>
    /// Steps run in a fixed order: product code, trailing designer, parenthesized variant, version
    /// suffix, then cleanup. E.g. "ABC12345-Fancy_Feather (right)_1_2.ssd" gives code "ABC12345",
    /// pattern "Fancy Feather (Right)" with no variant, because the version suffix follows the
    /// parentheses.
    /// </summary>
    public ParsedDesignName Parse(string fileName)
    {
        // Strip extension
        var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);

        string? productCode = null;
        string? variant = null;
        var designerName = "Unknown";
        var remaining = nameWithoutExt;

        // Extract product code if present
        var productCodeMatch = ProductCodeRegex().Match(nameWithoutExt);
        if (productCodeMatch.Success)
        {
            productCode = productCodeMatch.Groups[1].Value;
            remaining = productCodeMatch.Groups[2].Value.Trim();
        }

        // Try to extract known designer from the end of the name (e.g. "PM-5627 - MQC")
        foreach (var designer in _knownDesigners)
        {
            // A designer is recognized only after a dash at the very end, e.g. "Leaf - MQC" gives
            // "Leaf" and designer "MQC".
            var designerPattern = @"^(.+?)\s*-\s*" + Regex.Escape(designer) + @"$";
            var designerMatch = Regex.Match(remaining, designerPattern, RegexOptions.IgnoreCase);
            if (designerMatch.Success)
            {
                remaining = designerMatch.Groups[1].Value.Trim();
                designerName = designer;
                break;
            }
        }

        // Extract variant from parentheses at the end
        var variantMatch = VariantRegex().Match(remaining);
        if (variantMatch.Success)
        {
            remaining = variantMatch.Groups[1].Value.Trim();
            variant = variantMatch.Groups[2].Value.Trim();
        }

        // Remove version suffix like "_1_2" or "_1_1_0_X_GG"
        remaining = VersionSuffixRegex().Replace(remaining, "");

        // Remove dashes/underscores as name separators
        remaining = remaining.Replace('-', ' ').Replace('_', ' ');

        // Collapse multiple spaces
        remaining = Regex.Replace(remaining, @"\s+", " ").Trim();

        // Title Case
        remaining = ToTitleCase(remaining);

        return new ParsedDesignName(
            PatternName: remaining,
            DesignerName: designerName,
            ProductCode: productCode,
            Variant: variant
        );
    }

    private static string ToTitleCase(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(input.ToLower());
    }
}
