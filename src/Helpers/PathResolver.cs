/*
 * Converts stored design paths to and from full paths under the configured source folder. Resolve
 * joins a relative path to the folder, and MakeRelative does the reverse. Both return empty input,
 * wix: references, http(s) URLs and paths already in the target form unchanged. A path may carry a
 * zip entry after the first '|'. Only the part before it is converted, and the suffix is appended
 * back.
 */
namespace telmerel.PantographManager.Helpers;

public static class PathResolver
{
    public static string Resolve(string path, string sourceDir)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(sourceDir))
            return path;

        // Skip wix: references and URLs
        if (path.StartsWith("wix:", StringComparison.Ordinal) ||
            path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return path;

        // Already absolute
        if (Path.IsPathRooted(path))
            return path;

        // Relative path — combine with source folder
        // Handle "relativePath|zipEntry" format
        var parts = path.Split('|', 2);
        // Example: sourceDir C:\lib with "a\b.zip|p.png" gives "C:\lib\a\b.zip|p.png". Splitting
        // with a count of 2 keeps any further '|' inside the entry part.
        var combined = Path.Combine(sourceDir, parts[0]);

        return parts.Length > 1 ? $"{combined}|{parts[1]}" : combined;
    }

    public static string MakeRelative(string absolutePath, string sourceDir)
    {
        if (string.IsNullOrEmpty(absolutePath) || string.IsNullOrEmpty(sourceDir))
            return absolutePath;

        // Skip wix: references and URLs
        if (absolutePath.StartsWith("wix:", StringComparison.Ordinal) ||
            absolutePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            absolutePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return absolutePath;

        // Already relative
        if (!Path.IsPathRooted(absolutePath))
            return absolutePath;

        var parts = absolutePath.Split('|', 2);
        var filePart = parts[0];

        try
        {
            // When the path is on a different root, GetRelativePath returns it unchanged and still
            // rooted, so the original string is returned. Any exception also falls back to it.
            var relative = Path.GetRelativePath(sourceDir, filePart);

            // If the relative path still looks rooted, return as-is
            if (Path.IsPathRooted(relative))
                return absolutePath;

            return parts.Length > 1 ? $"{relative}|{parts[1]}" : relative;
        }
        catch
        {
            return absolutePath;
        }
    }
}
