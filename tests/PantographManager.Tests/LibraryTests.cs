/*
 * Drives the library page view model against the database that TestEnv.ResetAsync clears for each
 * test, seeding rows with TestEnv.AddDesign and then checking both the page's collections and the
 * stored rows. LoadedPage brings the page to a known search and filter before loading, and Select
 * waits for the tag groups, because choosing a design fills them asynchronously. Edits made
 * through page commands are checked again through a fresh TestEnv.Db context, so each assertion
 * reads what was saved rather than what the page still holds in memory.
 */
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Tests;

public class LibraryTests
{
    /// <summary>
    /// Clears the search text and resets to the first filter option before loading, so the rows
    /// shown depend only on what the test seeded.
    /// </summary>
    private static async Task<DesignListPageViewModel> LoadedPage()
    {
        var page = TestEnv.Get<DesignListPageViewModel>();
        page.SearchText = "";
        page.SelectedFilter = page.FilterOptions[0];
        await page.LoadDesignsAsync();
        return page;
    }

    /// <summary>
    /// Setting SelectedDesign starts the tag and image load for that design; waiting for TagGroups
    /// to fill ensures that load has finished before the test reads the page.
    /// </summary>
    private static async Task Select(DesignListPageViewModel page, string name)
    {
        page.SelectedDesign = page.Designs.Single(d => d.PatternName == name);
        await TestEnv.WaitUntil(() => page.TagGroups.Count > 0);
    }

    [AvaloniaFact]
    public async Task List_search_status_filter_and_refresh()
    {
        await TestEnv.ResetAsync();
        TestEnv.AddDesign("Leaf Swirl", "MQC", UploadStatus.Uploaded);
        TestEnv.AddDesign("Ocean Wave", "Jane Doe");
        var page = await LoadedPage();
        Assert.Equal(["Leaf Swirl", "Ocean Wave"], page.Designs.Select(d => d.PatternName));

        // The lowercase text finds the second design only through its designer field, which shows
        // that search ignores case and covers designers as well as pattern names.
        page.SearchText = "jane";
        Assert.Equal("Ocean Wave", Assert.Single(page.Designs).PatternName);
        page.SearchText = "";
        page.SelectedFilter = page.FilterOptions.Single(f => f.Status == UploadStatus.Uploaded);
        Assert.Equal("Leaf Swirl", Assert.Single(page.Designs).PatternName);
        // The message counts visible rows against all loaded rows: the status filter leaves 1 of
        // the 2 designs.
        Assert.Equal("Showing 1 of 2 designs.", page.StatusMessage);

        page.SelectedFilter = page.FilterOptions[0];
        // A design added after loading stays hidden until the load command runs again, which
        // brings the count to 3.
        TestEnv.AddDesign("Rose Garden");
        await page.LoadDesignsCommand.ExecuteAsync(null);
        Assert.Equal(3, page.Designs.Count);
    }

    [AvaloniaFact]
    public async Task Bulk_designer_replace_on_all_and_on_selected_rows()
    {
        await TestEnv.ResetAsync();
        TestEnv.AddDesign("One", "Unknown", UploadStatus.Uploaded);
        TestEnv.AddDesign("Two", "Unknown");
        TestEnv.AddDesign("Three", "MQC");
        var page = await LoadedPage();

        page.FindDesignerText = "Unknown";
        // Whitespace-only replacement text is rejected before any row is touched.
        page.ReplaceDesignerText = " ";
        await page.ReplaceAllDesignersCommand.ExecuteAsync(null);
        Assert.Equal("Enter a designer name to replace with. Nothing changed.", page.BulkReplaceStatus);

        page.ReplaceDesignerText = "Jane Doe";
        await page.ReplaceAllDesignersCommand.ExecuteAsync(null);
        // Only the two rows whose designer matches the find text change; the third row keeps its
        // own designer.
        Assert.Equal("Designer replaced on 2 design(s).", page.BulkReplaceStatus);
        using (var db = TestEnv.Db())
        {
            var one = await db.DesignEntries.SingleAsync(d => d.PatternName == "One");
            // Changing the designer of an uploaded design marks it OutOfSync and stamps
            // LocalModifiedAt, so the change counts as a local edit.
            Assert.Equal(("Jane Doe", UploadStatus.OutOfSync), (one.DesignerName, one.UploadStatus));
            Assert.NotNull(one.LocalModifiedAt);
        }

        // The rows come back sorted by pattern name (One, Three, Two), so this selects Three and
        // Two. With the find text set, only Three, whose designer matches, is replaced; Two keeps
        // its earlier value.
        foreach (var row in page.Designs.Where(d => d.PatternName != "One")) row.IsSelected = true;
        page.FindDesignerText = "MQC";
        page.ReplaceDesignerText = "Ann Lee";
        await page.ReplaceSelectedDesignersCommand.ExecuteAsync(null);
        Assert.Equal(["Jane Doe", "Ann Lee", "Jane Doe"], page.Designs.Select(d => d.DesignerName));

        foreach (var row in page.Designs.Where(d => d.PatternName != "One")) row.IsSelected = true;
        // With empty find text, every selected row is replaced whatever its current designer, so
        // both Three and Two get the new name.
        page.FindDesignerText = "";
        page.ReplaceDesignerText = "Bo Kim";
        await page.ReplaceSelectedDesignersCommand.ExecuteAsync(null);
        Assert.Equal(["Jane Doe", "Bo Kim", "Bo Kim"], page.Designs.Select(d => d.DesignerName));
    }

    [AvaloniaFact]
    public async Task Images_of_a_folder_design_set_as_preview_and_add_image()
    {
        // ResetAsync returns the source directory that design paths are stored relative to.
        var root = await TestEnv.ResetAsync();
        var folder = DesignFiles.Folder(root, "Leaf Swirl", "Leaf Swirl");
        File.WriteAllBytes(Path.Combine(folder, "alt.jpg"), DesignFiles.Png);
        // The source and preview paths are relative to the source root; the page turns them into
        // absolute paths under that root.
        TestEnv.AddDesign("Leaf Swirl", sourcePath: "Leaf Swirl", preview: Path.Combine("Leaf Swirl", "Leaf Swirl.png"));
        var page = await LoadedPage();
        await Select(page, "Leaf Swirl");

        // Every image file in the design folder is listed, the .jpg as well as the .png, and the
        // stored preview is the one selected first.
        Assert.Equal([Path.Combine(folder, "Leaf Swirl.png"), Path.Combine(folder, "alt.jpg")], page.DesignImages);
        Assert.Equal(Path.Combine(folder, "Leaf Swirl.png"), page.SelectedImagePath);

        page.SelectedImagePath = Path.Combine(folder, "alt.jpg");
        // The chosen image is saved as a path relative to the source root, while the visible row
        // gets the absolute path.
        await page.SetAsPreviewCommand.ExecuteAsync(null);
        using (var db = TestEnv.Db())
            Assert.Equal(Path.Combine("Leaf Swirl", "alt.jpg"), (await db.DesignEntries.SingleAsync()).PreviewImagePath);
        Assert.Equal(Path.Combine(folder, "alt.jpg"), page.Designs.Single().PreviewImagePath);

        var picked = Path.Combine(Directory.CreateTempSubdirectory().FullName, "close-up.png");
        File.WriteAllBytes(picked, DesignFiles.Png);
        // A file picked from outside the design folder is copied in under its own name, then added
        // to the list and selected.
        page.AddImageFromFile(picked);
        Assert.Equal(Path.Combine(folder, "close-up.png"), page.SelectedImagePath);
        Assert.Contains(page.SelectedImagePath, page.DesignImages);
    }

    [AvaloniaFact]
    public async Task Add_image_to_a_zip_design_adds_an_entry_under_its_subfolder()
    {
        var root = await TestEnv.ResetAsync();
        // The zip gets a fresh name on each run.
        var zipName = $"Pair{Guid.NewGuid():N}.zip";
        DesignFiles.Zip(Path.Combine(root, zipName), ("Rose/Rose.ssd", DesignFiles.Ssd("Rose")), ("Rose/Rose.png", ""), ("Tulip/Tulip.png", ""));
        // A zip design is stored as the archive name and its subfolder joined by a bar.
        TestEnv.AddDesign("Rose", sourcePath: zipName + "|Rose", sourceType: SourceType.Zip);
        var page = await LoadedPage();
        await Select(page, "Rose");
        // Only the image inside Rose's subfolder belongs to Rose; the Tulip image in the same
        // archive is not listed.
        Assert.Single(page.DesignImages);

        var picked = Path.Combine(Directory.CreateTempSubdirectory().FullName, "detail.png");
        File.WriteAllBytes(picked, DesignFiles.Png);
        // For a zip design the picked image is written into the archive under the design's
        // subfolder, while the selected path is a separate file whose name ends in _detail.png.
        page.AddImageFromFile(picked);

        Assert.Equal(2, page.DesignImages.Count);
        Assert.EndsWith("_detail.png", page.SelectedImagePath);
        using var archive = System.IO.Compression.ZipFile.OpenRead(Path.Combine(root, zipName));
        Assert.NotNull(archive.GetEntry("Rose/detail.png"));
    }

    [AvaloniaFact]
    public async Task Ticking_tags_adds_and_removes_them_and_marks_the_design_modified()
    {
        await TestEnv.ResetAsync();
        TestEnv.AddDesign("Leaf Swirl", status: UploadStatus.Uploaded);
        var page = await LoadedPage();
        await Select(page, "Leaf Swirl");
        // The Style category and its tags come from the seed data that reset leaves in place.
        var style = page.TagGroups.First(g => g.CategoryName == "Style");
        Assert.DoesNotContain(style.Tags, t => t.IsChecked);

        // Ticking a box saves asynchronously, so the test polls the row's tag names, which are
        // joined with ", ".
        style.Tags.Single(t => t.Name == "feather").IsChecked = true;
        style.Tags.Single(t => t.Name == "modern").IsChecked = true;
        await TestEnv.WaitUntil(() => page.Designs.Single().TagNames.Split(", ").Length == 2);
        style.Tags.Single(t => t.Name == "modern").IsChecked = false;
        await TestEnv.WaitUntil(() => page.Designs.Single().TagNames == "feather");

        using var db = TestEnv.Db();
        var design = await db.DesignEntries.Include(d => d.DesignTags).ThenInclude(dt => dt.Tag).SingleAsync();
        Assert.Equal(["feather"], design.DesignTags.Select(dt => dt.Tag.Name));
        // A tag change marks an uploaded design OutOfSync both in the database and on the visible
        // row.
        Assert.Equal(UploadStatus.OutOfSync, design.UploadStatus);
        Assert.Equal(UploadStatus.OutOfSync, page.Designs.Single().UploadStatus);
    }

    [AvaloniaFact]
    public async Task Delete_local_removes_the_design_and_its_tags()
    {
        await TestEnv.ResetAsync();
        var entry = TestEnv.AddDesign("Leaf Swirl");
        using (var db = TestEnv.Db())
        {
            // A tag link is added so the delete must remove the join row as well as the design.
            db.DesignTags.Add(new DesignTag { DesignEntryId = entry.Id, TagId = db.Tags.First().Id });
            db.SaveChanges();
        }
        var page = await LoadedPage();
        await Select(page, "Leaf Swirl");

        // Deleting clears the design from the list and also clears the selection.
        await page.DeleteLocalCommand.ExecuteAsync(null);
        Assert.Empty(page.Designs);
        Assert.Null(page.SelectedDesign);
        using var check = TestEnv.Db();
        Assert.False(await check.DesignEntries.AnyAsync());
        Assert.False(await check.DesignTags.AnyAsync());
    }
}
