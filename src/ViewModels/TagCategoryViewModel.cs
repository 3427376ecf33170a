/*
 * Holds bindable tag checkboxes grouped under a category name. The category copies the given tags
 * into its own observable collection once, and each toggle raises a change notification when
 * IsChecked is set.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace telmerel.PantographManager.ViewModels;

public class TagCategoryViewModel
{
    public string CategoryName { get; }
    public ObservableCollection<TagToggleItem> Tags { get; }

    public TagCategoryViewModel(string categoryName, IEnumerable<TagToggleItem> tags)
    {
        CategoryName = categoryName;
        Tags = new ObservableCollection<TagToggleItem>(tags);
    }
}

public partial class TagToggleItem : ObservableObject
{
    public int TagId { get; }
    public string Name { get; }
    [ObservableProperty] private bool _isChecked;

    public TagToggleItem(int tagId, string name, bool isChecked)
    {
        TagId = tagId;
        Name = name;
        // Setting the field rather than the property means no change notification fires during
        // construction.
        _isChecked = isChecked;
    }
}
