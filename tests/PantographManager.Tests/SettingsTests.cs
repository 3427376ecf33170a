/*
 * Exercises the settings page view model, building a new instance each time so that a page made
 * after saving shows what was persisted. Connection, site, collection and field-discovery commands
 * talk to the HTTP service that TestEnv seeds with AddWixItemAsync and reaches through
 * TestEnv.Wix, using TestEnv's key and ids. The remaining tests cover pickers that return no
 * choice, the export and import of a migration bundle that moves designs to a new directory, and
 * commands that write the guide and open the log folder, each reporting any failure through
 * GuideStatus.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using telmerel.PantographManager.Services;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Tests;

public class SettingsTests
{
    /// <summary>
    /// ActivatorUtilities constructs a new page each call, filling its constructor arguments from
    /// App.Services, so every page starts from stored settings.
    /// </summary>
    private static SettingsPageViewModel NewPage() => ActivatorUtilities.CreateInstance<SettingsPageViewModel>(App.Services);

    [AvaloniaFact]
    public async Task Save_stores_trimmed_credentials_mapping_and_source_directory_for_the_next_start()
    {
        await TestEnv.ResetAsync(withCredentials: false);
        var page = NewPage();
        // Leading and trailing whitespace, including the newline, is trimmed before saving.
        page.ApiKey = "  key-1 \n";
        page.SiteId = " site-1 ";
        page.CollectionId = "col-1 ";
        page.AccountId = " acc-1";
        page.FieldPatternName = "title";
        page.FieldTags = "tags";
        page.SourceDirectory = "/designs";
        page.SaveCommand.Execute(null);

        var reloaded = NewPage();
        Assert.Equal(("key-1", "site-1", "col-1", "acc-1"), (reloaded.ApiKey, reloaded.SiteId, reloaded.CollectionId, reloaded.AccountId));
        Assert.Equal(("title", "tags", "/designs"), (reloaded.FieldPatternName, reloaded.FieldTags, reloaded.SourceDirectory));
        // After saving, the settings service reports credentials as present.
        Assert.True(TestEnv.Get<ISettingsService>().HasCredentials);
    }

    [AvaloniaFact]
    public async Task Cancelled_pickers_of_browse_and_import_zip_change_nothing()
    {
        var sourceDir = await TestEnv.ResetAsync();
        var window = TestEnv.Get<MainWindow>();
        window.Show();
        var page = NewPage();
        page.SourceDirectory = "/kept";
        // The picker returns no choice here, so the source directory is left as it was and the zip
        // import copies nothing.
        await page.BrowseSourceDirectoryCommand.ExecuteAsync(null);
        Assert.Equal("/kept", page.SourceDirectory);

        await TestEnv.Get<MainWindowViewModel>().ImportZipCommand.ExecuteAsync(null);
        Assert.Empty(Directory.GetFiles(sourceDir));
        window.Hide();
    }

    [AvaloniaFact]
    public async Task Test_connection_reports_the_item_count_a_wrong_key_and_swapped_ids()
    {
        await TestEnv.ResetAsync();
        await TestEnv.AddWixItemAsync(new { patternName = "One" });
        await TestEnv.AddWixItemAsync(new { patternName = "Two" });
        var page = NewPage();
        // The spaces around the collection id are trimmed before the call, so the lookup still
        // finds it.
        page.CollectionId = " " + TestEnv.CollectionId + " ";

        await page.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("Connected! Collection has 2 items.", page.ConnectionStatus);

        page.ApiKey = "wrong-key";
        await page.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("Error: Connection failed. Check your API Key, Site ID, and Collection ID.", page.ConnectionStatus);

        page.ApiKey = TestEnv.ApiKey;
        // An account-shaped value in the site field, with the real site id in the account field,
        // produces the swap hint instead of a plain failure.
        page.SiteId = "account-4711";
        page.AccountId = TestEnv.SiteId;
        await page.TestConnectionCommand.ExecuteAsync(null);
        Assert.Contains("Site ID and Account ID appear to be swapped", page.ConnectionStatus);
    }

    [AvaloniaFact]
    public async Task Fetch_sites_lists_the_key_sites_and_picking_one_fills_the_site_id()
    {
        await TestEnv.ResetAsync(withCredentials: false);
        var page = NewPage();
        // Without a key, the command stops early with a prompt.
        await page.FetchSitesCommand.ExecuteAsync(null);
        Assert.Equal("Enter an API Key first.", page.ConnectionStatus);

        page.ApiKey = TestEnv.ApiKey;
        await page.FetchSitesCommand.ExecuteAsync(null);
        Assert.Equal(["Northbrook Studio", "Sandbox Site"], page.AvailableSites.Select(s => s.DisplayName));
        page.SelectedSite = page.AvailableSites[0];
        Assert.Equal(TestEnv.SiteId, page.SiteId);

        page.ApiKey = "wrong-key";
        await page.FetchSitesCommand.ExecuteAsync(null);
        // The failure message includes the HTTP status name returned for the bad key.
        Assert.Equal("Failed to fetch sites (Unauthorized). Check your API Key.", page.ConnectionStatus);
    }

    [AvaloniaFact]
    public async Task Fetch_collections_lists_native_collections_only_and_picking_one_fills_the_collection_id()
    {
        await TestEnv.ResetAsync(withCredentials: false);
        var page = NewPage();
        page.ApiKey = TestEnv.ApiKey;
        page.SiteId = TestEnv.SiteId;
        await page.FetchCollectionsCommand.ExecuteAsync(null);

        // Only native collections are offered, and here that is the single collection TestEnv
        // created.
        var only = Assert.Single(page.AvailableCollections);
        Assert.Equal(TestEnv.CollectionId, only.Id);
        page.SelectedCollection = only;
        Assert.Equal(TestEnv.CollectionId, page.CollectionId);

        page.SiteId = "not-a-site";
        await page.FetchCollectionsCommand.ExecuteAsync(null);
        Assert.Equal("Failed to fetch collections (NotFound). Check your Site ID.", page.ConnectionStatus);
    }

    [AvaloniaFact]
    public async Task Discover_fields_then_apply_mapping_fills_the_mapping_slots()
    {
        await TestEnv.ResetAsync();
        var page = NewPage();
        // Every mapping slot is cleared so the apply step has to fill all five.
        page.FieldPatternName = page.FieldDesigner = page.FieldMainImage = page.FieldImageAltText = page.FieldTags = "";
        page.CollectionId = " " + TestEnv.CollectionId;

        await page.DiscoverFieldsCommand.ExecuteAsync(null);
        // Discovered fields keep the order the schema gives them, and applying them fills each
        // slot with the field of the same role.
        Assert.Equal(["patternName", "designerName", "mainImage", "imageAltText", "tags"], page.DiscoveredFields.Select(f => f.FieldId));
        page.ApplyDiscoveredMappingCommand.Execute(null);

        Assert.Equal(("patternName", "designerName", "mainImage", "imageAltText", "tags"),
            (page.FieldPatternName, page.FieldDesigner, page.FieldMainImage, page.FieldImageAltText, page.FieldTags));
    }

    [AvaloniaFact]
    public async Task Discover_fields_falls_back_to_a_sample_item_when_the_schema_call_fails()
    {
        await TestEnv.ResetAsync();
        // The id holds a slash, so the schema URL names no collection, while the query still finds it.
        const string members = "Members/PrivateMembersData";
        using (var client = TestEnv.Wix())
            await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(client, "/wix-data/v2/items",
                new { dataCollectionId = members, dataItem = new { data = new { loginEmail = "a@b.c", points = 3 } } });
        var page = NewPage();
        page.CollectionId = members;

        await page.DiscoverFieldsCommand.ExecuteAsync(null);
        // Field types are inferred from the sample item's values: the text becomes String and the
        // number 3 becomes Number.
        Assert.Equal([("loginEmail", "String"), ("points", "Number")], page.DiscoveredFields.Select(f => (f.FieldId, f.FieldType)));
    }

    [AvaloniaFact]
    public async Task Export_then_import_bundle_restores_designs_under_the_new_directory()
    {
        // The bundle holds a manifest, the database, settings, and each design's files under
        // designs/ at their source-relative paths; Superset allows further entries.
        var sourceDir = await TestEnv.ResetAsync();
        DesignFiles.Folder(sourceDir, "Leaf Swirl", "Leaf Swirl");
        TestEnv.AddDesign("Leaf Swirl", sourcePath: "Leaf Swirl", preview: Path.Combine("Leaf Swirl", "Leaf Swirl.png"));
        var bundle = Path.Combine(Directory.CreateTempSubdirectory().FullName, "backup.pmb");

        var migration = TestEnv.Get<IMigrationService>();
        await migration.ExportBundleAsync(bundle);
        using (var archive = ZipFile.OpenRead(bundle))
            Assert.Superset(new HashSet<string> { "manifest.json", "db/pantographmanager.db", "settings/settings.json",
                "designs/Leaf Swirl/Leaf Swirl.ssd", "designs/Leaf Swirl/Leaf Swirl.png" }, archive.Entries.Select(e => e.FullName).ToHashSet());

        // Deleting every design row means only the bundle import can bring the design back.
        TestEnv.Db().DesignEntries.ExecuteDelete();
        var newDir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "moved");
        await migration.ImportBundleAsync(bundle, newDir);

        // Importing moves the source directory to the new location, and the stored relative paths
        // resolve to files under it.
        Assert.Equal(newDir, TestEnv.Get<ISettingsService>().GetSourceDirectory());
        using var db = TestEnv.Db();
        var design = await db.DesignEntries.SingleAsync();
        Assert.True(File.Exists(Helpers.PathResolver.Resolve(design.PreviewImagePath, newDir)));
        Assert.True(Directory.Exists(Helpers.PathResolver.Resolve(design.SourcePath, newDir)));
    }

    [AvaloniaFact]
    public void Getting_started_guide_is_written_to_the_temp_folder_for_the_viewer()
    {
        // The guide is written to a fixed name in the temp folder, so the old copy is deleted
        // first to prove it is written again.
        var tempPath = Path.Combine(Path.GetTempPath(), "PantographManager-GettingStarted.pdf");
        File.Delete(tempPath);
        var page = NewPage();
        page.OpenGettingStartedCommand.Execute(null);

        Assert.Equal("", page.GuideStatus);
        Assert.StartsWith("%PDF", File.ReadAllText(tempPath));

        // A copy that can't be written, as when a viewer holds it locked, is reported.
        File.Delete(tempPath);
        // A directory at the file's path makes the write fail; the finally block removes it so
        // later runs can write the file.
        Directory.CreateDirectory(tempPath);
        try
        {
            page.OpenGettingStartedCommand.Execute(null);
            Assert.StartsWith("Could not open the Getting Started guide:", page.GuideStatus);
        }
        finally { Directory.Delete(tempPath); }
    }

    [AvaloniaFact]
    public void Open_log_folder_opens_the_folder_serilog_writes_to()
    {
        // Logging a line ensures the folder holds a log file before it is opened.
        Serilog.Log.Information("log folder test");
        var page = NewPage();
        page.OpenLogFolderCommand.Execute(null);
        Assert.Equal("", page.GuideStatus);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(TestEnv.DataHome, "telmerel.PantographManager", "logs")));
    }
}
