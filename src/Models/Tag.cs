/*
 * A named tag belonging to one TagCategory and linked to designs through DesignTag rows.
 */
namespace telmerel.PantographManager.Models;

public class Tag
{
    public int Id { get; set; }
    public int TagCategoryId { get; set; }
    public TagCategory Category { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public ICollection<DesignTag> DesignTags { get; set; } = [];
}
