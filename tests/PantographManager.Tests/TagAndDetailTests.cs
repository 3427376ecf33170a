/*
 * Tests for the design detail view model, the detail dialog, the library grid's double-click path
 * and the tag manager view model, all run in the headless App that TestEnv starts. Each test calls
 * TestEnv.ResetAsync, which removes designs and their tag links but leaves tag categories and tags
 * in place. It then seeds designs with TestEnv.AddDesign and checks results through a fresh
 * context from TestEnv.Db. The UI tests show real windows, send headless mouse input and poll with
 * TestEnv.WaitUntil, because these view models load and reload without being awaited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using telmerel.PantographManager.Views;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Tests;

/// <summary>
/// Every test here shares one App, one database and one set of tags, so any tag a test creates is
/// deleted before that test ends.
/// </summary>
public class TagAndDetailTests
{
    /// <summary>
    /// Checks that Save writes all seven editable fields and stamps the design as locally modified.
    /// </summary>
    [AvaloniaFact]
    public async Task Design_detail_saves_name_designer_and_code_and_marks_the_design_modified()
    {
        await TestEnv.ResetAsync();
        // The starting designer is set here so that the saved value has to come from the edit.
        var entry = TestEnv.AddDesign("Leaf Swirl", "Unknown");
        var detail = TestEnv.Get<DesignDetailViewModel>();
        await detail.LoadDesignAsync(entry.Id);

        detail.PatternName = "Leaf Swirl II";
        detail.DesignerName = "Jane Doe";
        detail.ProductCode = "ABC12345";
        (detail.EmbeddedName, detail.Vendor, detail.Copyright, detail.Website) = ("LEAF SWIRL", "Urban Elementz", "(c) 2024", "www.urbanelementz.com");
        await detail.SaveCommand.ExecuteAsync(null);

        using var db = TestEnv.Db();
        // SingleAsync also proves that Save updated the existing row rather than inserting a
        // second one.
        var saved = await db.DesignEntries.SingleAsync();
        Assert.Equal(("Leaf Swirl II", "Jane Doe", "ABC12345"), (saved.PatternName, saved.DesignerName, saved.ProductCode));
        Assert.Equal(("LEAF SWIRL", "Urban Elementz", "(c) 2024", "www.urbanelementz.com"), (saved.EmbeddedName, saved.Vendor, saved.Copyright, saved.Website));
        // GetValueOrDefault turns a never-synced design's null into DateTime's minimum value, so
        // any LocalModifiedAt set by Save passes the comparison.
        Assert.True(saved.LocalModifiedAt > saved.LastSyncedAt.GetValueOrDefault());
    }

    [AvaloniaFact]
    public async Task Design_detail_adds_and_removes_a_tag()
    {
        await TestEnv.ResetAsync();
        var entry = TestEnv.AddDesign("Leaf Swirl");
        var detail = TestEnv.Get<DesignDetailViewModel>();
        await detail.LoadDesignAsync(entry.Id);
        // The seeded Style category must hold exactly one tag named "feather", or Single throws
        // before the test starts.
        var feather = detail.TagGroups.Single(g => g.CategoryName == "Style").Tags.Single(t => t.Name == "feather");

        // The command takes the Tag itself as its parameter; the assertions below show that it
        // moves the tag from the offered groups into AssignedTags.
        await detail.AddTagCommand.ExecuteAsync(feather);
        Assert.Equal("feather", Assert.Single(detail.AssignedTags).Name);
        Assert.DoesNotContain(detail.TagGroups.SelectMany(g => g.Tags), t => t.Name == "feather");

        await detail.RemoveTagCommand.ExecuteAsync(detail.AssignedTags[0]);
        Assert.Empty(detail.AssignedTags);
        using var db = TestEnv.Db();
        // ResetAsync emptied DesignTags, so any row left here would mean the removal changed only
        // the in-memory list.
        Assert.False(await db.DesignTags.AnyAsync());
    }

    [AvaloniaFact]
    public async Task Double_clicking_a_library_row_opens_the_detail_and_the_list_reloads_after_it_closes()
    {
        await TestEnv.ResetAsync();
        TestEnv.AddDesign("Leaf Swirl", "Unknown");
        var window = TestEnv.Get<MainWindow>();
        window.Show();
        // The test fetches the list page's view model from the container and then watches its
        // Designs, so it relies on that being the instance the shown page is bound to.
        TestEnv.Get<Services.INavigationService>().Navigate<DesignListPage>();
        var page = TestEnv.Get<DesignListPageViewModel>();
        // Rows appear only after the page's unawaited load finishes.
        await TestEnv.WaitUntil(() => window.GetVisualDescendants().OfType<DataGridRow>().Any());

        // A click selects the row; the grid's double-tap is raised from that click's pointer.
        var grid = window.GetVisualDescendants().OfType<DataGrid>().First();
        PointerEventArgs? press = null;
        // handledEventsToo captures the press even after the grid marks it handled; its args are
        // needed to build the double-tap event below.
        grid.AddHandler(InputElement.PointerPressedEvent, (_, e) => press = e, handledEventsToo: true);
        // The point is 120 across and 10 down inside the first row, translated into window
        // coordinates because MouseDown takes window coordinates.
        var point = grid.GetVisualDescendants().OfType<DataGridRow>().First().TranslatePoint(new Point(120, 10), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        // press! assumes that the MouseDown above reached the handler.
        grid.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, press!));
        // The dialog opens as a window owned by the main window, and only after the detail has
        // loaded.
        await TestEnv.WaitUntil(() => window.OwnedWindows.OfType<DesignDetailDialog>().Any());
        var dialog = window.OwnedWindows.OfType<DesignDetailDialog>().Single();
        var detail = (DesignDetailViewModel)dialog.DataContext!;
        detail.DesignerName = "Jane Doe";
        // Save's Click, raised as the button raises it on a press.
        dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "SaveButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The saved value shows up only after the list reloads once the dialog closes;
        // SingleOrDefault and ?. let the poll pass over a list that is empty during the reload.
        await TestEnv.WaitUntil(() => page.Designs.SingleOrDefault()?.DesignerName == "Jane Doe");
        // The main window is hidden so it does not stay open for later tests.
        window.Hide();
    }

    [AvaloniaFact]
    public async Task Double_clicking_a_tag_in_the_dialog_assigns_it_and_again_removes_it()
    {
        await TestEnv.ResetAsync();
        var entry = TestEnv.AddDesign("Leaf Swirl");
        var detail = TestEnv.Get<DesignDetailViewModel>();
        await detail.LoadDesignAsync(entry.Id);
        // The dialog is built directly around an already loaded view model and shown without an
        // owner.
        var dialog = new DesignDetailDialog(detail);
        dialog.Show();

        // The helper sends two press-release pairs at one point to make a double click on the list
        // item whose Tag has the given name.
        void DoubleClick(string text)
        {
            // First takes whichever item matches. The add test shows that an assigned tag leaves
            // the offered groups, so the second double click finds the tag in the assigned list.
            var item = dialog.GetVisualDescendants().OfType<ListBoxItem>().First(i => (i.DataContext as Tag)?.Name == text);
            // The point is 8 by 8 inside the item's top-left corner, in dialog coordinates.
            var point = item.TranslatePoint(new Point(8, 8), dialog)!.Value;
            for (var i = 0; i < 2; i++)
            {
                dialog.MouseDown(point, MouseButton.Left);
                dialog.MouseUp(point, MouseButton.Left);
            }
        }

        DoubleClick("abstract");
        await TestEnv.WaitUntil(() => detail.AssignedTags.Any(t => t.Name == "abstract"));
        DoubleClick("abstract");
        await TestEnv.WaitUntil(() => detail.AssignedTags.Count == 0);
        // Closing the dialog keeps later tests from seeing it.
        dialog.Close();
    }

    /// <summary>
    /// The helper loads categories and, if a name is given, selects that category and waits for the
    /// unawaited tag reload. All is true on an empty list, so for a category with no tags the wait
    /// ends at once.
    /// </summary>
    private static async Task<TagManagerPageViewModel> TagManager(string? category = null)
    {
        var page = TestEnv.Get<TagManagerPageViewModel>();
        await page.LoadCategoriesAsync();
        if (category != null)
        {
            page.SelectedCategory = page.Categories.Single(c => c.Name == category);
            await TestEnv.WaitUntil(() => page.FilteredTags.All(t => t.TagCategoryId == page.SelectedCategory.Id));
        }
        return page;
    }

    [AvaloniaFact]
    public async Task Tag_manager_adds_and_deletes_categories()
    {
        await TestEnv.ResetAsync();
        var page = await TagManager();
        // The trailing space still matches the existing Style category, while the status text
        // echoes the name as typed.
        page.NewCategoryName = "Style ";
        await page.AddCategoryCommand.ExecuteAsync(null);
        Assert.Equal("Category 'Style ' already exists.", page.StatusText);

        page.NewCategoryName = "Borders Extra";
        await page.AddCategoryCommand.ExecuteAsync(null);
        // The test expects a newly added category to get SortOrder 100.
        Assert.Equal(100, page.Categories.Single(c => c.Name == "Borders Extra").SortOrder);

        // The helper runs again so that the category list reloads with the new category in it and
        // selected.
        page = await TagManager("Borders Extra");
        page.NewTagName = "scallop";
        await page.AddTagCommand.ExecuteAsync(null);
        // Delete acts on SelectedCategory; the check below shows that its tag is moved to
        // Uncategorized instead of being deleted.
        await page.DeleteCategoryCommand.ExecuteAsync(null);
        Assert.DoesNotContain(page.Categories, c => c.Name == "Borders Extra");
        // Include loads the Category navigation so that its Name can be read.
        using (var db = TestEnv.Db())
            Assert.Equal("Uncategorized", (await db.Tags.Include(t => t.Category).SingleAsync(t => t.Name == "scallop")).Category.Name);

        page = await TagManager("Uncategorized");
        // Deleting Uncategorized is refused, since the category is still listed afterwards.
        await page.DeleteCategoryCommand.ExecuteAsync(null);
        Assert.Contains(page.Categories, c => c.Name == "Uncategorized");
        page.SelectedTag = page.FilteredTags.Single(t => t.Name == "scallop");
        // The scallop tag is deleted because ResetAsync keeps tags and later tests share the
        // database.
        await page.DeleteTagCommand.ExecuteAsync(null);
    }

    [AvaloniaFact]
    public async Task Tag_manager_adds_renames_and_deletes_tags_and_lists_the_designs_carrying_one()
    {
        await TestEnv.ResetAsync();
        // The design starts as Uploaded so that renaming a tag it carries can be seen flipping it
        // to OutOfSync.
        var uploaded = TestEnv.AddDesign("Leaf Swirl", status: UploadStatus.Uploaded);
        var page = await TagManager("Layout");
        page.NewTagName = "feather";
        await page.AddTagCommand.ExecuteAsync(null);
        // "feather" lives in Style, yet adding it under Layout is refused, so tag names must be
        // unique across all categories.
        Assert.Equal("Tag 'feather' already exists.", page.StatusText);

        page.NewTagName = "pinwheel";
        await page.AddTagCommand.ExecuteAsync(null);
        var tag = page.FilteredTags.Single(t => t.Name == "pinwheel");
        using (var db = TestEnv.Db())
        {
            // The link is written straight to the database; the page learns of it only when the
            // tag is selected.
            db.DesignTags.Add(new DesignTag { DesignEntryId = uploaded.Id, TagId = tag.Id });
            db.SaveChanges();
        }

        page.SelectedTag = tag;
        // Selecting a tag loads TaggedDesigns without being awaited, hence the poll.
        await TestEnv.WaitUntil(() => page.TaggedDesigns.Count == 1);
        Assert.Equal("Leaf Swirl", page.TaggedDesigns[0].PatternName);

        page.EditTagName = "pinwheels";
        await page.RenameTagCommand.ExecuteAsync(null);
        // The count in the status is the number of designs that carry the renamed tag, here the
        // single uploaded design.
        Assert.Equal("Tag renamed. 1 design(s) marked out of sync.", page.StatusText);
        using (var db = TestEnv.Db())
            Assert.Equal(UploadStatus.OutOfSync, (await db.DesignEntries.SingleAsync()).UploadStatus);

        using (var db = TestEnv.Db())
            await db.DesignEntries.ExecuteUpdateAsync(s => s.SetProperty(d => d.UploadStatus, UploadStatus.Uploaded));
        page.SelectedTag = page.FilteredTags.Single(t => t.Name == "pinwheels");
        // Deleting the tag removes its links and marks each design that carried it out of sync; it
        // also cleans up the tag for later tests.
        await page.DeleteTagCommand.ExecuteAsync(null);
        Assert.DoesNotContain(page.FilteredTags, t => t.Name == "pinwheels");
        using (var db = TestEnv.Db())
        {
            Assert.False(await db.DesignTags.AnyAsync());
            Assert.Equal(UploadStatus.OutOfSync, (await db.DesignEntries.SingleAsync()).UploadStatus);
        }
    }
}
