/*
 * Runs the upload, full sync, push, conflict and Wix delete flows through page view models and
 * services against the WixApi server. It checks local rows through Stored and the server's items
 * through TestEnv.WixItemsAsync. Each test resets shared state, seeds designs and sometimes remote
 * items, runs a command, then asserts on status text and stored fields. Saving credentials with a
 * key the server rejects is how these tests provoke Unauthorized failures.
 */
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.Services;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Tests;

public class WixJobTests
{
    /// <summary>
    /// Reloads a design with its tags through a fresh context, so the result reflects what was
    /// committed.
    /// </summary>
    private static async Task<DesignEntry> Stored(int id)
    {
        using var db = TestEnv.Db();
        return await db.DesignEntries.Include(d => d.DesignTags).ThenInclude(dt => dt.Tag).SingleAsync(d => d.Id == id);
    }

    /// <summary>
    /// Links a design to a tag by name; Single throws if no tag, or more than one, has that name.
    /// </summary>
    private static void Tag(DesignEntry entry, string tagName)
    {
        using var db = TestEnv.Db();
        db.DesignTags.Add(new DesignTag { DesignEntryId = entry.Id, TagId = db.Tags.Single(t => t.Name == tagName).Id });
        db.SaveChanges();
    }

    [AvaloniaFact]
    public async Task Upload_sends_previews_and_creates_items_with_mapped_fields_and_tags()
    {
        // ResetAsync returns the new source root, which the design's relative source and preview
        // paths are resolved against.
        var root = await TestEnv.ResetAsync();
        DesignFiles.Folder(root, "Leaf Swirl", "Leaf Swirl");
        var withPreview = TestEnv.AddDesign("Leaf Swirl", "MQC", sourcePath: "Leaf Swirl", preview: Path.Combine("Leaf Swirl", "Leaf Swirl.png"));
        Tag(withPreview, "feather");
        // A Failed design is queued again; its preview file does not exist, so its item is
        // expected to get an empty mainImage.
        var noPreview = TestEnv.AddDesign("Ocean Wave", "Jane Doe", UploadStatus.Failed, preview: "missing.png");
        // An Uploaded design must not appear in the pending queue.
        TestEnv.AddDesign("Done Already", status: UploadStatus.Uploaded);
        var page = TestEnv.Get<UploadPageViewModel>();

        await page.LoadPendingAsync();
        Assert.Equal(["Leaf Swirl", "Ocean Wave"], page.Queue.Select(q => q.PatternName));
        await page.StartUploadCommand.ExecuteAsync(null);
        Assert.Equal("Upload complete!", page.StatusText);

        var leaf = await Stored(withPreview.Id);
        Assert.Equal(UploadStatus.Uploaded, leaf.UploadStatus);
        // The stored media URL has to point at the server's /media/ path.
        Assert.StartsWith(TestEnv.StubBaseUrl + "/media/", leaf.WixMediaUrl);
        var items = (await TestEnv.WixItemsAsync()).ToDictionary(i => i.Id, i => i.Data);
        var leafItem = items[leaf.WixItemId!];
        Assert.Equal(("Leaf Swirl", "MQC", leaf.WixMediaUrl), (leafItem.GetProperty("patternName").GetString(),
            leafItem.GetProperty("designerName").GetString(), leafItem.GetProperty("mainImage").GetString()));
        // Tags are sent as a JSON array of tag names.
        Assert.Equal("[\"feather\"]", leafItem.GetProperty("tags").GetRawText());
        using (var http = new HttpClient())
            Assert.Equal(DesignFiles.Png, await http.GetByteArrayAsync(leaf.WixMediaUrl));

        var ocean = await Stored(noPreview.Id);
        Assert.Equal(UploadStatus.Uploaded, ocean.UploadStatus);
        Assert.Equal("", items[ocean.WixItemId!].GetProperty("mainImage").GetString());
    }

    [AvaloniaFact]
    public async Task Upload_refused_by_wix_marks_the_design_failed_and_cancel_stops_between_designs()
    {
        await TestEnv.ResetAsync();
        var settings = TestEnv.Get<ISettingsService>();
        // With a rejected key, item creation fails and the design is stored as Failed with the
        // reply's status in ErrorMessage.
        settings.SaveCredentials(new WixCredentials { ApiKey = "wrong-key", SiteId = TestEnv.SiteId, CollectionId = TestEnv.CollectionId });
        var design = TestEnv.AddDesign("Leaf Swirl");
        var page = TestEnv.Get<UploadPageViewModel>();

        await page.LoadPendingAsync();
        await page.StartUploadCommand.ExecuteAsync(null);
        var failed = await Stored(design.Id);
        Assert.Equal(UploadStatus.Failed, failed.UploadStatus);
        Assert.StartsWith("Wix create failed (Unauthorized)", failed.ErrorMessage);

        // Cancel once the first design is done, as the page's Cancel does between designs.
        await TestEnv.ResetAsync();
        var designs = new[] { TestEnv.AddDesign("One"), TestEnv.AddDesign("Two") };
        using var cts = new CancellationTokenSource();
        var progress = new CancelAfterFirst(cts);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            TestEnv.Get<IUploadOrchestrator>().UploadDesignsAsync(designs, progress, cts.Token));
        Assert.Equal(["One"], (await TestEnv.WixItemsAsync()).Select(i => i.Data.GetProperty("patternName").GetString()));
    }

    [AvaloniaFact]
    public async Task Full_sync_pulls_new_items_up_to_the_trial_cap_with_their_tags()
    {
        await TestEnv.ResetAsync();
        TestEnv.AddDesign("Local One");
        // The first remote item carries tags whose case and category differ from the local ones;
        // the rest carry none.
        await TestEnv.AddWixItemAsync(new { patternName = "Wix 0", designerName = "Ann", tags = new[] { "FEATHER", "Starburst" } });
        for (var i = 1; i < 6; i++)
            await TestEnv.AddWixItemAsync(new { patternName = $"Wix {i}", designerName = "Ann" });
        var page = TestEnv.Get<SyncPageViewModel>();

        await page.FullSyncCommand.ExecuteAsync(null);
        // Six remote items against one local design: four pulled bring the library to 5, the limit
        // shown in the status, and the other two are skipped.
        Assert.Equal("Sync complete. 6 items, 4 new, 0 updated — 2 skipped (trial limit of 5).", page.StatusText);
        using var db = TestEnv.Db();
        Assert.Equal(TrialLimits.MaxDesigns, await db.DesignEntries.CountAsync());
        var pulled = await db.DesignEntries.Include(d => d.DesignTags).ThenInclude(dt => dt.Tag).ThenInclude(t => t.Category)
            .SingleAsync(d => d.PatternName == "Wix 0");
        // "FEATHER" matches the existing Style tag "feather" and keeps the stored spelling, while
        // the unknown "Starburst" is created in Uncategorized.
        Assert.Equal([("feather", "Style"), ("Starburst", "Uncategorized")],
            pulled.DesignTags.Select(dt => (dt.Tag.Name, dt.Tag.Category.Name)).OrderBy(t => t.Item1));
        Assert.Equal((UploadStatus.Uploaded, "Ann"), (pulled.UploadStatus, pulled.DesignerName));
    }

    [AvaloniaFact]
    public async Task Full_sync_takes_wix_changes_lists_conflicts_and_pushes_local_edits()
    {
        await TestEnv.ResetAsync();
        var sync = TestEnv.Get<IWixSyncService>();
        var wixOnly = TestEnv.AddDesign("Wix Side", "Ann");
        var both = TestEnv.AddDesign("Both Sides", "Ann");
        var localOnly = TestEnv.AddDesign("Local Side", "Ann");
        foreach (var d in new[] { wixOnly, both, localOnly })
            await sync.PushItemAsync(TestEnv.CollectionId, d);
        var page = TestEnv.Get<SyncPageViewModel>();

        using (var client = TestEnv.Wix())
            foreach (var d in new[] { wixOnly, both })
                await System.Net.Http.Json.HttpClientJsonExtensions.PutAsJsonAsync(client, $"/wix-data/v2/items/{(await Stored(d.Id)).WixItemId}",
                    new { dataCollectionId = TestEnv.CollectionId, dataItem = new { data = new { patternName = d.PatternName, designerName = "Wix Edit" } } });
        using (var db = TestEnv.Db())
            foreach (var d in db.DesignEntries.Where(d => d.Id == both.Id || d.Id == localOnly.Id))
            {
                d.DesignerName = "Local Edit";
                // Stamping the edit a minute ahead makes it later than the push's sync time.
                d.LocalModifiedAt = DateTime.UtcNow.AddMinutes(1);
                db.SaveChanges();
            }

        // A design changed only remotely takes the remote value, one changed on both sides becomes
        // a conflict left as it is on both sides, and one changed only locally is pushed.
        await page.FullSyncCommand.ExecuteAsync(null);
        Assert.Equal("Wix Edit", (await Stored(wixOnly.Id)).DesignerName);
        var conflict = Assert.Single(page.Conflicts);
        Assert.Equal(("Both Sides", "Local Edit", "Wix Edit"), (conflict.LocalName, conflict.LocalDesigner, conflict.WixDesigner));
        var items = (await TestEnv.WixItemsAsync()).ToDictionary(i => i.Data.GetProperty("patternName").GetString()!, i => i.Data);
        Assert.Equal("Local Edit", items["Local Side"].GetProperty("designerName").GetString());
        Assert.Equal("Wix Edit", items["Both Sides"].GetProperty("designerName").GetString());

        var settings = TestEnv.Get<ISettingsService>();
        // With a rejected key, Keep local fails and the conflict stays listed.
        settings.SaveCredentials(new WixCredentials { ApiKey = "wrong-key", SiteId = TestEnv.SiteId, CollectionId = TestEnv.CollectionId });
        await page.ResolveKeepLocalCommand.ExecuteAsync(conflict);
        Assert.StartsWith("Keep local failed: Wix update failed (Unauthorized)", page.StatusText);
        Assert.Single(page.Conflicts);

        settings.SaveCredentials(new WixCredentials { ApiKey = TestEnv.ApiKey, SiteId = TestEnv.SiteId, CollectionId = TestEnv.CollectionId });
        // The same conflict is resolved again once good credentials are back, which pushes the
        // local value.
        await page.ResolveKeepLocalCommand.ExecuteAsync(conflict);
        Assert.Empty(page.Conflicts);
        items = (await TestEnv.WixItemsAsync()).ToDictionary(i => i.Data.GetProperty("patternName").GetString()!, i => i.Data);
        Assert.Equal("Local Edit", items["Both Sides"].GetProperty("designerName").GetString());
    }

    [AvaloniaFact]
    public async Task Full_sync_matches_by_name_only_unlinked_designs_and_takes_names_differing_in_case()
    {
        await TestEnv.ResetAsync();
        var linked = TestEnv.AddDesign("Rose", "Ann");
        await TestEnv.Get<IWixSyncService>().PushItemAsync(TestEnv.CollectionId, linked);
        // A second remote item with the same name must not be matched to the already linked local
        // design.
        var otherId = await TestEnv.AddWixItemAsync(new { patternName = "Rose", designerName = "Bo" });
        TestEnv.AddDesign("Tulip");
        TestEnv.AddDesign("tulip");
        var page = TestEnv.Get<SyncPageViewModel>();

        await page.FullSyncCommand.ExecuteAsync(null);
        // The two remote items are the linked design and the new one, so only the new one is
        // pulled; the two local tulips, differing only in case, stay separate.
        Assert.Equal("Sync complete. 2 items, 1 new, 0 updated, 0 conflicts.", page.StatusText);
        Assert.Equal("Ann", (await Stored(linked.Id)).DesignerName);
        using var db = TestEnv.Db();
        Assert.Equal("Bo", (await db.DesignEntries.SingleAsync(d => d.WixItemId == otherId)).DesignerName);
    }

    [AvaloniaFact]
    public async Task Keep_wix_dismisses_a_conflict_and_no_collection_is_reported()
    {
        await TestEnv.ResetAsync();
        var page = TestEnv.Get<SyncPageViewModel>();
        // The conflict is added by hand, so Keep Wix is tested without running a sync.
        var conflict = new ConflictItem(1, "Leaf", "Ann", "Bo", "Leaf");
        page.Conflicts.Add(conflict);
        page.ConflictCount = 1;
        await page.ResolveKeepWixCommand.ExecuteAsync(conflict);
        Assert.Equal((0, 0), (page.Conflicts.Count, page.ConflictCount));

        // Credentials without a collection id make the push stop with a status message.
        TestEnv.Get<ISettingsService>().SaveCredentials(new WixCredentials { ApiKey = TestEnv.ApiKey, SiteId = TestEnv.SiteId });
        await page.PushPendingCommand.ExecuteAsync(null);
        Assert.Equal("Configure Collection ID in Settings first.", page.StatusText);
    }

    [AvaloniaFact]
    public async Task Push_pending_pushes_not_uploaded_failed_and_out_of_sync_designs()
    {
        await TestEnv.ResetAsync();
        TestEnv.AddDesign("New One");
        TestEnv.AddDesign("Failed One", status: UploadStatus.Failed);
        TestEnv.AddDesign("Synced One", status: UploadStatus.Uploaded);
        var page = TestEnv.Get<SyncPageViewModel>();

        await page.PushPendingCommand.ExecuteAsync(null);
        Assert.Equal("Done. Pushed 2 items.", page.StatusText);
        // Order sorts the names, since the server's item order is not checked.
        Assert.Equal(["Failed One", "New One"], (await TestEnv.WixItemsAsync()).Select(i => i.Data.GetProperty("patternName").GetString()).Order());
        using var db = TestEnv.Db();
        Assert.All(db.DesignEntries, d => Assert.Equal(UploadStatus.Uploaded, d.UploadStatus));
    }

    [AvaloniaFact]
    public async Task Design_detail_push_creates_updates_and_recreates_a_deleted_item()
    {
        await TestEnv.ResetAsync();
        var entry = TestEnv.AddDesign("Leaf Swirl", "Ann");
        Tag(entry, "modern");
        var detail = TestEnv.Get<DesignDetailViewModel>();
        await detail.LoadDesignAsync(entry.Id);

        await detail.PushToWixCommand.ExecuteAsync(null);
        Assert.Equal("Pushed successfully.", detail.PushStatusText);
        var firstId = (await Stored(entry.Id)).WixItemId!;
        var item = Assert.Single(await TestEnv.WixItemsAsync());
        // The image alt text is mapped from the pattern name.
        Assert.Equal((firstId, "Leaf Swirl", "[\"modern\"]"), (item.Id, item.Data.GetProperty("imageAltText").GetString(), item.Data.GetProperty("tags").GetRawText()));

        detail.DesignerName = "Bo";
        await detail.SaveCommand.ExecuteAsync(null);
        await detail.PushToWixCommand.ExecuteAsync(null);
        item = Assert.Single(await TestEnv.WixItemsAsync());
        // The second push updates the same item instead of creating another.
        Assert.Equal((firstId, "Bo"), (item.Id, item.Data.GetProperty("designerName").GetString()));

        using (var client = TestEnv.Wix())
            await client.DeleteAsync($"/wix-data/v2/items/{firstId}?dataCollectionId={TestEnv.CollectionId}");
        // After the remote item is deleted, a push creates a new item and stores its id on the
        // design.
        await detail.PushToWixCommand.ExecuteAsync(null);
        item = Assert.Single(await TestEnv.WixItemsAsync());
        Assert.NotEqual(firstId, item.Id);
        Assert.Equal(item.Id, (await Stored(entry.Id)).WixItemId);
    }

    [AvaloniaFact]
    public async Task Design_library_syncs_pushes_resets_and_deletes_on_wix()
    {
        await TestEnv.ResetAsync();
        await TestEnv.AddWixItemAsync(new { patternName = "From Wix", designerName = "Ann" });
        TestEnv.AddDesign("Leaf Swirl");
        TestEnv.AddDesign("Rose Garden");
        var page = TestEnv.Get<DesignListPageViewModel>();
        page.SearchText = "";
        // Clearing the search and taking the first filter lets the list show every design.
        page.SelectedFilter = page.FilterOptions[0];

        await page.SyncWithWixCommand.ExecuteAsync(null);
        Assert.Equal("Sync complete. 1 items, 1 new, 0 updated, 0 conflicts.", page.StatusMessage);
        // The pulled item joins the two local designs, listed in name order.
        Assert.Equal(["From Wix", "Leaf Swirl", "Rose Garden"], page.Designs.Select(d => d.PatternName));

        page.SelectedDesign = page.Designs.Single(d => d.PatternName == "Leaf Swirl");
        await page.SyncToWixCommand.ExecuteAsync(null);
        Assert.Equal(UploadStatus.Uploaded, page.SelectedDesign.UploadStatus);
        Assert.Equal(2, (await TestEnv.WixItemsAsync()).Count);

        await page.DeleteFromWixCommand.ExecuteAsync(null);
        Assert.Equal("Deleted 'Leaf Swirl' from Wix.", page.DeleteStatus);
        Assert.Single(await TestEnv.WixItemsAsync());
        // Deleting from Wix also clears the local link, so a second delete reports that there is
        // no item.
        Assert.Null((await Stored(page.SelectedDesign.Id)).WixItemId);
        await page.DeleteFromWixCommand.ExecuteAsync(null);
        Assert.Equal("This design has no Wix item.", page.DeleteStatus);

        page.SelectedDesign = page.Designs.Single(d => d.PatternName == "From Wix");
        await page.ResetSyncCommand.ExecuteAsync(null);
        var reset = await Stored(page.SelectedDesign.Id);
        // Reset sync clears the link, the stored data hash and the upload status on the local
        // design.
        Assert.Equal((null, null, UploadStatus.NotUploaded), (reset.WixItemId, reset.WixDataHash, reset.UploadStatus));

        page.SelectedDesign = page.Designs.Single(d => d.PatternName == "Rose Garden");
        await page.SyncToWixCommand.ExecuteAsync(null);
        // Rose Garden is pushed first so that deleting both removes it from the library and from
        // Wix.
        await page.DeleteBothCommand.ExecuteAsync(null);
        Assert.DoesNotContain(page.Designs, d => d.PatternName == "Rose Garden");
        Assert.DoesNotContain(await TestEnv.WixItemsAsync(), i => i.Data.GetProperty("patternName").GetString() == "Rose Garden");
    }

    /// <summary>
    /// Cancels the source on the first report whose Status is "Done"; later calls to Cancel on an
    /// already cancelled source have no further effect.
    /// </summary>
    private sealed class CancelAfterFirst(CancellationTokenSource cts) : IProgress<UploadProgress>
    {
        public void Report(UploadProgress value)
        {
            if (value.Status == "Done") cts.Cancel();
        }
    }
}
