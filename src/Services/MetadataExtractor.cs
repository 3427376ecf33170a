/*
 * Reads the header of a pantograph design file (SSD or QLI) and turns any embedded name and
 * comment text into a DesignMetadata record. Both public entry points feed ExtractSections, which
 * scans at most the first 30 lines, collecting the embedded name and comment lines.
 * ParseCommentLines then pulls a product code out of the name, picks one of several vendor comment
 * layouts by checking them in a fixed order, and normalizes the pattern name. The file-path
 * overload wraps the stream overload and turns any failure into null.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace telmerel.PantographManager.Services;

public partial class MetadataExtractor : IMetadataExtractor
{
    private readonly INameParser _nameParser;

    public MetadataExtractor(INameParser nameParser)
    {
        _nameParser = nameParser;
    }

    public DesignMetadata? ExtractFromSsd(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            return ExtractFromSsd(stream);
        }
        catch
        {
            // Any exception, such as a missing file, a locked file or a read error, yields null,
            // the same result as a file with no metadata.
            return null;
        }
    }

    public DesignMetadata? ExtractFromSsd(Stream stream)
    {
        return ExtractSections(stream, isSsd: true);
    }

    public DesignMetadata? ExtractFromQli(Stream stream)
    {
        return ExtractSections(stream, isSsd: false);
    }

    private DesignMetadata? ExtractSections(Stream stream, bool isSsd)
    {
        // Disposing the reader also closes the caller's stream, so the stream cannot be reused
        // after either public overload returns.
        using var reader = new StreamReader(stream);

        string? embeddedName = null;
        var commentLines = new List<string>();

        var currentSection = "";
        var lineCount = 0;

        // Only the first 30 lines are scanned, because the metadata sits in the header and point
        // data follows it.
        while (lineCount < 30)
        {
            var line = reader.ReadLine();
            if (line is null)
                break;
            lineCount++;

            if (isSsd)
            {
                // SSD format: :SECTIONNAME at the start of line
                if (line.StartsWith(':'))
                {
                    // A header line such as ":NAME" or ":COMMENT" switches the current section for
                    // the lines after it.
                    currentSection = line.Trim();
                    continue;
                }

                if (currentSection == ":NAME")
                {
                    // Every non-header line under :NAME overwrites the previous one, so the last
                    // such line wins.
                    embeddedName = line.Trim();
                    continue;
                }

                // Blank lines inside :COMMENT are skipped, so they never count as comment lines.
                if (currentSection == ":COMMENT" && !string.IsNullOrWhiteSpace(line))
                {
                    commentLines.Add(line.Trim());
                    continue;
                }

                // Stop reading after :POINTSEQUENCE starts
                if (currentSection == ":POINTSEQUENCE")
                    break;
            }
            else
            {
                // QLI format: "NO INFO xxx ..." sections
                if (line.StartsWith("NO INFO ", StringComparison.OrdinalIgnoreCase))
                {
                    // The slice drops the 8-character "NO INFO " prefix, so "NO INFO Leaf Swirl"
                    // gives "Leaf Swirl".
                    var info = line[8..].Trim();
                    if (!string.IsNullOrWhiteSpace(info))
                        commentLines.Add(info);
                    continue;
                }
            }
        }

        // Null is returned only when neither a name nor any comment line was found; either one
        // alone is enough to build a result.
        if (embeddedName is null && commentLines.Count == 0)
            return null;

        return ParseCommentLines(embeddedName ?? "", commentLines);
    }

    /// <summary>
    /// Builds the metadata from the embedded name and comment lines. The comment format checks run
    /// in order, so a comment mentioning both Urban Elementz and Zeigler is treated as Urban
    /// Elementz. The designer falls back to "Unknown".
    /// </summary>
    private DesignMetadata ParseCommentLines(string embeddedName, List<string> commentLines)
    {
        string? author = null;
        string? vendor = null;
        string? designerName = null;
        string? website = null;
        string? productCode = null;

        // Extract product code from embedded name
        var productCodeMatch = ProductCodeInNameRegex().Match(embeddedName);
        // The product code regex needs 2 to 4 letters, up to two word characters, 5 or 6 digits,
        // whitespace and a rest, so "AB12345 Leaf Swirl" gives code "AB12345" and name "Leaf
        // Swirl".
        string patternNameClean;

        if (productCodeMatch.Success)
        {
            productCode = productCodeMatch.Groups[1].Value;
            patternNameClean = productCodeMatch.Groups[2].Value.Trim();
        }
        else
        {
            patternNameClean = embeddedName;
        }

        // Legacy MQC: name ends with "- MQC"
        if (commentLines.Count == 0)
        {
            // This suffix check runs only when there are no comment lines, and it rebuilds the
            // cleaned name from the full embedded name.
            if (embeddedName.Contains("- MQC", StringComparison.OrdinalIgnoreCase))
            {
                vendor = "MQC";
                patternNameClean = embeddedName
                    .Replace("- MQC", "", StringComparison.OrdinalIgnoreCase).Trim();
                designerName = "MQC";
            }
        }
        // Urban Elementz comment format
        else if (IsUrbanElementzComment(commentLines))
        {
            (author, designerName, vendor, website) = ParseUrbanElementzComment(commentLines);
        }
        // Zeigler comment format
        else if (IsZeiglerComment(commentLines))
        {
            (designerName, author) = ParseZeiglerComment(commentLines);
        }
        else
        {
            // First comment line is usually the designer/designbook
            designerName = commentLines.FirstOrDefault();
        }

        // Normalization runs on every branch's result, including names taken directly from the
        // embedded name.
        patternNameClean = NormalizePatternName(patternNameClean);

        return new DesignMetadata(embeddedName, patternNameClean, designerName ?? "Unknown",
            productCode, author, vendor, website);
    }

    private static bool IsUrbanElementzComment(List<string> lines)
    {
        // Matching any one of the three markers on any line is enough to pick this layout.
        return lines.Any(l =>
            l.Contains("Urban Elementz", StringComparison.OrdinalIgnoreCase) ||
            l.Contains("urbanelementz", StringComparison.OrdinalIgnoreCase) ||
            l.Contains("Designer of Record", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The tuple's second element is the designer, and the vendor is always "Urban Elementz".
    /// </summary>
    private static (string? author, string? designer, string? vendor, string? www)
        ParseUrbanElementzComment(List<string> lines)
    {
        string? author = null;
        string? designer = null;
        string? www = null;

        foreach (var line in lines)
        {
            if (line.Contains("COPYRIGHT", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("copyright", StringComparison.Ordinal))
            {
                // Author is in the copyright line
                // "COPYRIGHT (c) 20XX Pattern Owner"
                author = line;
            }
            else if (line.Contains("www.", StringComparison.OrdinalIgnoreCase) ||
                     line.Contains("http", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first URL-like token is kept, and the whole line is kept if the token
                // pattern does not match.
                var match = Regex.Match(line, @"(https?://\S+|www\.\S+)", RegexOptions.IgnoreCase);
                www = match.Success ? match.Value : line;
            }
            else if (!line.Contains("Formatted by", StringComparison.OrdinalIgnoreCase) &&
                     !line.Contains("email:", StringComparison.OrdinalIgnoreCase) &&
                     !line.Contains("Altoona", StringComparison.OrdinalIgnoreCase) &&
                     !string.IsNullOrWhiteSpace(line) &&
                     designer is null)
            {
                // First non-empty content line that isn't a footer is the designer/book
                designer = line.TrimEnd(':', ' ');
            }
        }

        // Title-case the designer name if it's all caps
        if (designer is not null && designer == designer.ToUpper())
            designer = ToTitleCase(designer);

        return (author, designer, "Urban Elementz", www);
    }

    private static bool IsZeiglerComment(List<string> lines)
    {
        return lines.Any(l =>
            l.Contains("Zeigler", StringComparison.OrdinalIgnoreCase));
    }

    private static (string? designer, string? author) ParseZeiglerComment(List<string> lines)
    {
        // First cannot throw here, because this is reached only after IsZeiglerComment found a
        // matching line.
        var designerLine = lines.First(l =>
            l.Contains("Zeigler", StringComparison.OrdinalIgnoreCase));
        // The author is a fixed constant rather than text read from the comment.
        var author = "Jess Zeigler";
        return (designerLine, author);
    }

    private static string NormalizePatternName(string name)
    {
        // Null, empty and whitespace-only names are returned unchanged.
        if (string.IsNullOrWhiteSpace(name))
            return name;

        // Remove trailing "- MQC"
        name = Regex.Replace(name, @"\s*-\s*MQC\s*$", "", RegexOptions.IgnoreCase);

        // Title Case if all caps
        if (name == name.ToUpper() && name.Length > 3)
            name = ToTitleCase(name);

        // An all-caps name longer than 3 characters is title-cased, so "LEAF SWIRL" becomes "Leaf
        // Swirl", while "ABC" stays as it is.
        return name.Trim();
    }

    private static string ToTitleCase(string input)
    {
        // The input is lowercased first, because TextInfo.ToTitleCase leaves all-caps words
        // untouched.
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(input.ToLower());
    }

    [GeneratedRegex(@"^([A-Z]{2,4}\w{0,2}\d{5,6})\s+(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex ProductCodeInNameRegex();
}
