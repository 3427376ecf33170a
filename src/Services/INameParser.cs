namespace telmerel.PantographManager.Services;

public interface INameParser
{
    /// <summary>
    /// Splits a file name into design name and designer using the known designer list.
    /// Never returns null; the designer is "Unknown" when no known designer ends the name.
    /// </summary>
    ParsedDesignName Parse(string fileName);

    /// <summary>
    /// Adds a known designer name to the internal list so the parser
    /// can strip it from filenames.
    /// </summary>
    void AddDesigner(string name);

    /// <summary>
    /// Returns all currently known designer names.
    /// </summary>
    IReadOnlyList<string> KnownDesigners { get; }
}
