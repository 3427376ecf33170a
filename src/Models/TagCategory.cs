/*
 * A named group of tags with an integer SortOrder.
 */
namespace telmerel.PantographManager.Models;

public class TagCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public ICollection<Tag> Tags { get; set; } = [];
}
