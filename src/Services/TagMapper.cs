using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services;

/// <summary>
/// Converts between local tags and the list of tag names stored in a Wix item's tags field.
/// </summary>
public static class TagMapper
{
    /// <summary>
    /// Returns a tag for each name: the existing tag of that name, ignoring case, or else a new
    /// unsaved tag (Id 0) in the given Uncategorized category.
    /// </summary>
    public static List<Tag> MergeWixTags(IEnumerable<string> wixTagNames, IEnumerable<Tag> allTags, TagCategory uncategorized)
    {
        return wixTagNames
            .Select(name => allTags.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? new Tag { Name = name, TagCategoryId = uncategorized.Id, Category = uncategorized })
            .ToList();
    }

    /// <summary>
    /// The tag names as a list, sent as the JSON array of the tags field.
    /// </summary>
    public static List<string> FlattenTags(IEnumerable<Tag> tags) => tags.Select(t => t.Name).ToList();
}
