/*
 * Manages tag categories, the tags in the selected category, and the designs that carry the
 * selected tag, with each command or load opening its own database context from the factory.
 * Selection drives the lists in a chain: choosing a category reloads its tags and clears the tag
 * selection, and choosing a tag fills the rename box and reloads its designs. Add, rename and
 * delete commands validate the input, write to the database, set StatusText and then reload the
 * list they changed. Renaming or deleting a tag moves the designs that were Uploaded to OutOfSync
 * and stamps them with the current UTC time.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.ViewModels
{
    public partial class TagManagerPageViewModel : ObservableObject
    {
        /// <summary>
        /// Each method disposes the context it creates before returning, so the entities held in
        /// the collections are detached copies and not live tracked objects.
        /// </summary>
        private readonly IDbContextFactory<PantographDbContext> _dbFactory;

        // Numbers of the latest tags and designs loads; an older load finds a newer number and
        // leaves its list to it.
        private int _tagsLoad;
        private int _designsLoad;

        public ObservableCollection<TagCategory> Categories { get; } = new();

        [ObservableProperty] private TagCategory? _selectedCategory;
        [ObservableProperty] private string _newCategoryName = string.Empty;

        public ObservableCollection<Tag> FilteredTags { get; } = new();

        [ObservableProperty] private Tag? _selectedTag;
        [ObservableProperty] private string _newTagName = string.Empty;
        [ObservableProperty] private string _editTagName = string.Empty;

        public ObservableCollection<DesignEntry> TaggedDesigns { get; } = new();

        [ObservableProperty] private string _statusText = string.Empty;

        public TagManagerPageViewModel(IDbContextFactory<PantographDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        // ── Categories ──

        [RelayCommand]
        public async Task LoadCategoriesAsync()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var cats = await db.TagCategories
                .OrderBy(c => c.SortOrder)
                .ToListAsync();

            // The collection is rebuilt with new instances on every load, so the category
            // selected before is selected again by its id among them.
            var selectedId = SelectedCategory?.Id;
            Categories.Clear();
            foreach (var c in cats)
                Categories.Add(c);

            // Select the first category if none was selected or it is gone
            if (Categories.Count > 0)
                SelectedCategory = Categories.FirstOrDefault(c => c.Id == selectedId) ?? Categories[0];
        }

        partial void OnSelectedCategoryChanged(TagCategory? value)
        {
            // The returned task is not awaited, so this handler returns before the tags finish
            // loading. Each category change starts a new load, and only the latest one fills
            // the list.
            LoadFilteredTagsAsync();
        }

        [RelayCommand]
        private async Task AddCategoryAsync()
        {
            if (string.IsNullOrWhiteSpace(NewCategoryName))
                return;

            await using var db = await _dbFactory.CreateDbContextAsync();

            // The duplicate check and the stored name both use the trimmed input, but the status
            // message shows the name as it was typed.
            var exists = await db.TagCategories.AnyAsync(c => c.Name == NewCategoryName.Trim());
            if (exists)
            {
                StatusText = $"Category '{NewCategoryName}' already exists.";
                return;
            }

            // Casting to int? makes MaxAsync return null on an empty table instead of throwing, so
            // the first category gets SortOrder 1. With existing orders 1, 2 and 5, the new
            // category gets 6.
            var maxOrder = await db.TagCategories.MaxAsync(c => (int?)c.SortOrder) ?? 0;

            db.TagCategories.Add(new TagCategory
            {
                Name = NewCategoryName.Trim(),
                SortOrder = maxOrder + 1,
            });

            await db.SaveChangesAsync();
            NewCategoryName = string.Empty;
            StatusText = "Category added.";
            await LoadCategoriesAsync();
        }

        [RelayCommand]
        private async Task DeleteCategoryAsync()
        {
            // Uncategorized is matched by name and cannot be deleted, because it receives the tags
            // of any category that is deleted.
            if (SelectedCategory == null || SelectedCategory.Name == "Uncategorized")
                return;

            await using var db = await _dbFactory.CreateDbContextAsync();

            var cat = await db.TagCategories.FindAsync(SelectedCategory.Id);
            if (cat != null)
            {
                // Move orphaned tags to Uncategorized before deleting
                var uncategorized = await db.TagCategories.FirstAsync(c => c.Name == "Uncategorized");
                foreach (var tag in await db.Tags.Where(t => t.TagCategoryId == cat.Id).ToListAsync())
                    tag.TagCategoryId = uncategorized.Id;

                db.TagCategories.Remove(cat);
                // The moved tags and the removed category are written in a single save.
                await db.SaveChangesAsync();
            }

            // Clearing the selection first means the reload below finds no previous id and falls
            // back to the first category.
            SelectedCategory = null;
            StatusText = "Category deleted. Tags moved to Uncategorized.";
            await LoadCategoriesAsync();
        }

        // ── Tags ──

        private async Task LoadFilteredTagsAsync()
        {
            // The number is taken before the first await, so any load that starts later will
            // always hold a higher number.
            var load = ++_tagsLoad;
            FilteredTags.Clear();
            // Clearing the tag selection runs OnSelectedTagChanged, which empties the rename box
            // and the designs list.
            SelectedTag = null;

            if (SelectedCategory == null)
                return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var tags = await db.Tags
                .Where(t => t.TagCategoryId == SelectedCategory.Id)
                .OrderBy(t => t.Name)
                .ToListAsync();

            // A later category change started its own load, which fills the list instead.
            if (load != _tagsLoad)
                return;
            foreach (var t in tags)
                FilteredTags.Add(t);
        }

        [RelayCommand]
        private async Task AddTagAsync()
        {
            if (string.IsNullOrWhiteSpace(NewTagName) || SelectedCategory == null)
                return;

            await using var db = await _dbFactory.CreateDbContextAsync();

            // The duplicate check covers tags in every category, so a tag name can exist only once
            // across all categories.
            var exists = await db.Tags.AnyAsync(t => t.Name == NewTagName.Trim());
            if (exists)
            {
                StatusText = $"Tag '{NewTagName}' already exists.";
                return;
            }

            db.Tags.Add(new Tag
            {
                Name = NewTagName.Trim(),
                TagCategoryId = SelectedCategory.Id,
            });

            await db.SaveChangesAsync();
            NewTagName = string.Empty;
            StatusText = "Tag added.";
            await LoadFilteredTagsAsync();
        }

        [RelayCommand]
        private async Task RenameTagAsync()
        {
            if (SelectedTag == null || string.IsNullOrWhiteSpace(EditTagName))
                return;

            var trimmed = EditTagName.Trim();
            // When the trimmed text equals the current name, for example " Oak " on a tag named
            // "Oak", nothing is written and no designs are flagged.
            if (trimmed == SelectedTag.Name)
                return;

            await using var db = await _dbFactory.CreateDbContextAsync();

            // The tag being renamed is excluded from the check, so it does not count as a
            // duplicate of itself.
            var exists = await db.Tags.AnyAsync(t => t.Name == trimmed && t.Id != SelectedTag.Id);
            if (exists)
            {
                StatusText = $"Tag '{trimmed}' already exists.";
                return;
            }

            var tag = await db.Tags.FindAsync(SelectedTag.Id);
            if (tag == null) return;

            tag.Name = trimmed;

            // Mark any designs that use this tag as out of sync
            var affectedDesigns = await db.DesignTags
                .Where(dt => dt.TagId == tag.Id)
                .Include(dt => dt.DesignEntry)
                .Select(dt => dt.DesignEntry)
                .Where(d => d.UploadStatus == UploadStatus.Uploaded)
                .ToListAsync();

            foreach (var design in affectedDesigns)
            {
                design.UploadStatus = UploadStatus.OutOfSync;
                design.LocalModifiedAt = System.DateTime.UtcNow;
            }

            await db.SaveChangesAsync();
            StatusText = $"Tag renamed. {affectedDesigns.Count} design(s) marked out of sync.";

            // Update the in-memory selected tag name
            SelectedTag.Name = trimmed;
            await LoadFilteredTagsAsync();
        }

        [RelayCommand]
        private async Task DeleteTagAsync()
        {
            if (SelectedTag == null)
                return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var tag = await db.Tags.FindAsync(SelectedTag.Id);
            if (tag != null)
            {
                // Designs that lose the tag are marked out of sync, as on rename.
                foreach (var design in await db.DesignTags.Where(dt => dt.TagId == tag.Id).Select(dt => dt.DesignEntry)
                             .Where(d => d.UploadStatus == UploadStatus.Uploaded).ToListAsync())
                {
                    design.UploadStatus = UploadStatus.OutOfSync;
                    design.LocalModifiedAt = System.DateTime.UtcNow;
                }
                db.Tags.Remove(tag);
                // The status changes and the tag removal are written in a single save.
                await db.SaveChangesAsync();
            }

            SelectedTag = null;
            StatusText = "Tag deleted.";
            await LoadFilteredTagsAsync();
        }

        // ── Tagged Designs ──

        private async Task LoadTaggedDesignsAsync()
        {
            // Clearing the list before the first await empties it at once when the selection
            // changes, even if the query is slow.
            var load = ++_designsLoad;
            TaggedDesigns.Clear();

            if (SelectedTag == null)
                return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var designs = await db.DesignTags
                .Where(dt => dt.TagId == SelectedTag.Id)
                .Include(dt => dt.DesignEntry)
                .Select(dt => dt.DesignEntry)
                .OrderBy(d => d.PatternName)
                .ToListAsync();

            // A later selection started its own load, which fills the list instead.
            if (load != _designsLoad)
                return;
            foreach (var d in designs)
                TaggedDesigns.Add(d);
        }

        partial void OnSelectedTagChanged(Tag? value)
        {
            // Clearing the selection empties the rename box, so RenameTagAsync finds blank text
            // and does nothing.
            EditTagName = value?.Name ?? string.Empty;
            // Not awaited, like the category handler. The designs list fills in after the handler
            // returns, from the latest load only.
            LoadTaggedDesignsAsync();
        }
    }
}
