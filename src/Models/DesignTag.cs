/*
 * Joins one DesignEntry to one Tag, giving designs and tags a many-to-many link.
 */
namespace telmerel.PantographManager.Models;

public class DesignTag
{
    public int DesignEntryId { get; set; }
    public DesignEntry DesignEntry { get; set; } = null!;
    public int TagId { get; set; }
    public Tag Tag { get; set; } = null!;
}
