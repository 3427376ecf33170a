using System.IO.Compression;
using System.Text;

namespace telmerel.PantographManager.Tests;

/// <summary>
/// Design files as the scanner meets them: .ssd text with :NAME and :COMMENT sections before the
/// point data, and small PNG previews.
/// </summary>
public static class DesignFiles
{
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    public static string Ssd(string name, params string[] comments) =>
        $":NAME\n{name}\n:COMMENT\n{string.Join("\n", comments)}\n:POINTSEQUENCE\n0 0\n10 10\n";

    /// <summary>
    /// A design folder holding an .ssd and a preview.
    /// </summary>
    public static string Folder(string root, string folderName, string embeddedName, params string[] comments)
    {
        var dir = Directory.CreateDirectory(Path.Combine(root, folderName)).FullName;
        File.WriteAllText(Path.Combine(dir, folderName + ".ssd"), Ssd(embeddedName, comments));
        File.WriteAllBytes(Path.Combine(dir, folderName + ".png"), Png);
        return dir;
    }

    /// <summary>
    /// A zip with the given entries; an entry ending in .png gets image bytes, any other its text.
    /// </summary>
    public static string Zip(string path, params (string Entry, string Text)[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(name.EndsWith(".png") ? Png : Encoding.UTF8.GetBytes(text));
        }
        return path;
    }
}
