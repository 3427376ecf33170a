/*
 * Checks start-up behaviour in the headless app: seeding of tag categories and tags, the first
 * page shown depending on whether credentials are present, and the rewrite of stored absolute
 * paths into paths relative to the source directory when start-up runs again. It also walks every
 * navigation item and waits for the content frame to show the page type that the item's Tag names.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using FluentAvalonia.UI.Controls;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Views;

namespace telmerel.PantographManager.Tests;

public class StartupTests
{
    [AvaloniaFact]
    public async Task Start_creates_and_seeds_the_database_and_opens_on_settings_without_credentials()
    {
        await TestEnv.ResetAsync(withCredentials: false);
        using (var db = TestEnv.Db())
        {
            // Seeding creates the five categories, read back in their SortOrder.
            Assert.Equal(["Style", "Difficulty", "Layout", "Season/Holiday", "Uncategorized"],
                await db.TagCategories.OrderBy(c => c.SortOrder).Select(c => c.Name).ToListAsync());
            Assert.Contains(await db.Tags.ToListAsync(), t => t.Name == "feather");
        }

        var window = TestEnv.Get<MainWindow>();
        window.Show();
        // Without credentials, the window opens on the settings page.
        await TestEnv.WaitUntil(() => window.FindControl<ContentControl>("ContentFrame")!.Content is SettingsPage);
        window.Hide();
    }

    [AvaloniaFact]
    public async Task Start_again_seeds_nothing_more_and_rewrites_absolute_paths_relative()
    {
        var sourceDir = await TestEnv.ResetAsync();
        // The design is stored with absolute paths under the source directory; running start-up
        // again rewrites them relative to that directory in the background, so the test polls.
        var entry = TestEnv.AddDesign("Leaf Swirl", sourcePath: Path.Combine(sourceDir, "Leaf Swirl"),
            preview: Path.Combine(sourceDir, "Leaf Swirl", "Leaf Swirl.png"));
        int tagCount;
        using (var db = TestEnv.Db())
            tagCount = await db.Tags.CountAsync();

        ((App)Avalonia.Application.Current!).OnFrameworkInitializationCompleted();
        await TestEnv.WaitUntil(() => { using var db = TestEnv.Db(); return db.DesignEntries.Single().SourcePath == "Leaf Swirl"; });

        using var check = TestEnv.Db();
        Assert.Equal(Path.Combine("Leaf Swirl", "Leaf Swirl.png"), (await check.DesignEntries.SingleAsync()).PreviewImagePath);
        // The rerun adds no categories or tags, since the counts match those before it.
        Assert.Equal(5, await check.TagCategories.CountAsync());
        Assert.Equal(tagCount, await check.Tags.CountAsync());
    }

    [AvaloniaFact]
    public async Task Navigation_opens_on_the_library_with_credentials_and_shows_each_of_the_six_pages()
    {
        await TestEnv.ResetAsync();
        var window = TestEnv.Get<MainWindow>();
        window.Show();
        var frame = window.FindControl<ContentControl>("ContentFrame")!;
        await TestEnv.WaitUntil(() => frame.Content is DesignListPage);
        var nav = window.FindControl<FANavigationView>("NavigationView")!;
        // Menu and footer items together make up the six pages, and each item's Tag holds the page
        // type that selecting it shows.
        var items = nav.MenuItems.Concat(nav.FooterMenuItems).Cast<FANavigationViewItem>().ToList();

        Assert.Equal(6, items.Count);
        foreach (var item in items)
        {
            nav.SelectedItem = item;
            await TestEnv.WaitUntil(() => frame.Content?.GetType() == (Type)item.Tag!);
        }
        window.Hide();
    }
}
