namespace telmerel.PantographManager.Services;

public interface INameParser
{
    /// <summary>
    /// Splits a file name into design name and designer using the known designer list.
    /// </summary>
    ParsedDesignName Parse(string fileName);

    IReadOnlyList<string> KnownDesigners { get; }

    void AddDesigner(string name);
}
