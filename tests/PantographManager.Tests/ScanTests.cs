/*
 * Runs the scan page, the quick import service and window drag-and-drop against a source tree
 * built with DesignFiles under the root that TestEnv.ResetAsync returns. A scan sorts folders,
 * zips, loose previews and unreadable files into rows, and marks the ones already stored. Import
 * applies the trial cap in TrialLimits. Quick import copies dropped or chosen zips into the source
 * root, then either stores each design or hands it to the scan page for review; the scan page is
 * the same service instance the tests read from. Notifications are captured from the concrete
 * NotificationService event.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Services;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Tests;

public class ScanTests
{
    [AvaloniaFact]
    public async Task Scan_lists_folders_zips_previews_videos_imported_and_unreadable_sources()
    {
        var root = await TestEnv.ResetAsync();
        DesignFiles.Folder(root, "Leaf Swirl", "LEAF SWIRL - MQC");
        // A folder that holds only a video still yields a design. The trailing _1_2 is dropped
        // from its name, and its preview is found in the Images folder under the parsed pattern
        // name.
        Directory.CreateDirectory(Path.Combine(root, "Ocean_Wave_1_2"));
        File.WriteAllText(Path.Combine(root, "Ocean_Wave_1_2", "demo.mp4"), "video");
        Directory.CreateDirectory(Path.Combine(root, "Images"));
        File.WriteAllBytes(Path.Combine(root, "Images", "Ocean Wave.png"), DesignFiles.Png);
        DesignFiles.Folder(root, "Already", "Already There");
        // A design stored before the scan under the same name is marked as already imported.
        TestEnv.AddDesign("Already There");
        // One archive holding two subfolders yields two designs, each with its own extracted
        // preview file.
        DesignFiles.Zip(Path.Combine(root, "Duo.zip"),
            ("Rose/Rose.ssd", DesignFiles.Ssd("Rose", "Zeigler Designs")), ("Rose/preview.png", ""),
            ("Tulip/Tulip.ssd", DesignFiles.Ssd("Tulip", "Urban Elementz", "www.urbanelementz.com")), ("Tulip/preview.png", ""));
        // When the .ssd has no sections, code and pattern are parsed from the zip's file name.
        DesignFiles.Zip(Path.Combine(root, "ABC12345-Single_Feather.zip"), ("x.ssd", "no sections here"), ("x.png", ""));
        // A file with a .zip extension that is not a zip still yields a row, which carries
        // ScanError.
        File.WriteAllText(Path.Combine(root, "Broken.zip"), "not a zip");

        var page = TestEnv.Get<ScanPageViewModel>();
        page.ScanCommand.Execute(null);
        await TestEnv.WaitUntil(() => page.StatusText.StartsWith("Found"));

        // The seven rows are Leaf Swirl, Ocean Wave, Already There, Rose, Tulip, Single Feather
        // and Broken; the Images folder gives no design of its own.
        Assert.Equal("Found 7 designs (1 imported, 1 errors).", page.StatusText);
        var rows = page.ScannedDesigns.ToDictionary(d => d.PatternName);
        Assert.Equal("MQC", rows["Leaf Swirl"].DesignerName);
        Assert.True(File.Exists(rows["Leaf Swirl"].PreviewImagePath));
        Assert.True(rows["Ocean Wave"].HasVideo);
        Assert.Equal(Path.Combine(root, "Images", "Ocean Wave.png"), rows["Ocean Wave"].PreviewImagePath);
        Assert.True(rows["Already There"].AlreadyImported);
        Assert.False(rows["Already There"].IsSelected);
        Assert.Equal(("Duo.zip|Rose", "Zeigler Designs"), (rows["Rose"].SourcePath, rows["Rose"].DesignerName));
        Assert.True(File.Exists(rows["Rose"].PreviewImagePath));
        Assert.NotEqual(rows["Rose"].PreviewImagePath, rows["Tulip"].PreviewImagePath);
        Assert.Equal("Urban Elementz", rows["Tulip"].Vendor);
        Assert.Equal(("ABC12345", "Single Feather"), (rows["Single Feather"].ProductCode, rows["Single Feather"].PatternName));
        Assert.StartsWith("Cannot read:", rows["Broken"].ScanError);

        // A missing source directory ends the scan with an error status, and IsScanning is cleared
        // again.
        TestEnv.Get<ISettingsService>().SetSourceDirectory(Path.Combine(root, "Gone"));
        page.ScanCommand.Execute(null);
        await TestEnv.WaitUntil(() => page.StatusText.StartsWith("Error scanning:") && !page.IsScanning);
    }

    [AvaloniaFact]
    public async Task Select_all_ticks_new_rows_and_import_selected_keeps_the_trial_cap()
    {
        var root = await TestEnv.ResetAsync();
        foreach (var name in new[] { "Alpha", "Beta", "Gamma", "Delta", "Epsilon" })
            DesignFiles.Folder(root, name, name);
        DesignFiles.Folder(root, "Zeta", "Zeta");
        TestEnv.AddDesign("Zeta");
        // Design files without :NAME or :COMMENT give no embedded metadata; the cap skips one at most.
        foreach (var name in new[] { "Alpha", "Beta" })
            File.WriteAllText(Path.Combine(root, name, name + ".ssd"), "garbage");
        File.WriteAllText(Path.Combine(root, "Broken.zip"), "not a zip");
        var page = TestEnv.Get<ScanPageViewModel>();
        page.ScanCommand.Execute(null);
        await TestEnv.WaitUntil(() => page.StatusText.StartsWith("Found"));

        // Ticking, unticking and then ticking again leaves selected only the five new readable
        // rows, without Zeta, which is already stored, or the unreadable zip.
        page.SelectAll = true;
        page.SelectAll = false;
        Assert.DoesNotContain(page.ScannedDesigns, d => d.IsSelected);
        page.SelectAll = true;
        Assert.Equal(["Alpha", "Beta", "Delta", "Epsilon", "Gamma"], page.ScannedDesigns.Where(d => d.IsSelected).Select(d => d.PatternName).Order());

        // Gamma is stored after the scan, so the import finds it already there. With Zeta and
        // Gamma stored, the cap of 5 leaves room for 3 of the 4 remaining selections, so one is
        // skipped and the database ends at 5.
        TestEnv.AddDesign("Gamma");
        await page.ImportSelectedCommand.ExecuteAsync(null);
        Assert.Equal("Imported 3 designs, 1 already existed, 1 skipped — trial limit of 5.", page.StatusText);
        using var db = TestEnv.Db();
        Assert.Equal(5, await db.DesignEntries.CountAsync());
        // At least one of the designs without sections was imported, with an empty embedded name.
        Assert.Contains(await db.DesignEntries.Where(d => d.EmbeddedName == "").Select(d => d.PatternName).ToListAsync(), n => n is "Alpha" or "Beta");

        // Once the cap is reached, a second import stores nothing and reports the limit.
        await page.ImportSelectedCommand.ExecuteAsync(null);
        Assert.Equal("Trial limit reached (5 designs). No designs imported.", page.StatusText);
    }

    /// <summary>
    /// Subscribes to the concrete notification service's event and records each notification as
    /// "title: message" for the assertions.
    /// </summary>
    private static List<string> CaptureNotifications()
    {
        var shown = new List<string>();
        ((NotificationService)TestEnv.Get<INotificationService>()).NotificationRequested +=
            (title, message, _, _) => shown.Add($"{title}: {message}");
        return shown;
    }

    [AvaloniaFact]
    public async Task Quick_import_copies_the_zip_stores_clean_designs_and_sends_the_rest_to_review()
    {
        var root = await TestEnv.ResetAsync();
        var zip = DesignFiles.Zip(Path.Combine(Directory.CreateTempSubdirectory().FullName, "Wave.zip"),
            ("Wave.ssd", DesignFiles.Ssd("Wave")), ("Wave.png", ""));
        var shown = CaptureNotifications();
        var scanPage = TestEnv.Get<ScanPageViewModel>();
        var import = TestEnv.Get<IQuickImportService>();

        // The zip is copied into the source root, and the design is stored with a source path
        // relative to that root.
        await import.QuickImportAsync([zip]);
        Assert.True(File.Exists(Path.Combine(root, "Wave.zip")));
        Assert.Equal("Import Complete: Imported 1 design.", shown.Last());
        using (var db = TestEnv.Db())
            Assert.Equal("Wave.zip", (await db.DesignEntries.SingleAsync()).SourcePath);

        scanPage.ScannedDesigns.Clear();
        // The second copy gets the name Wave_2.zip because Wave.zip is taken; the design it holds
        // is already stored, so it goes to the scan page for review instead.
        await import.QuickImportAsync([zip]);
        Assert.True(File.Exists(Path.Combine(root, "Wave_2.zip")));
        Assert.True(Assert.Single(scanPage.ScannedDesigns).AlreadyImported);
        Assert.Equal("Import Needs Review: 1 item need review on the Scan page.", shown.Last());
    }

    [AvaloniaFact]
    public async Task Quick_import_without_a_source_directory_copies_nothing()
    {
        await TestEnv.ResetAsync();
        // With no source directory set, import fails before copying, so the temporary folder still
        // holds only the original zip.
        TestEnv.Get<ISettingsService>().SetSourceDirectory("");
        var zip = DesignFiles.Zip(Path.Combine(Directory.CreateTempSubdirectory().FullName, "Wave.zip"), ("Wave.ssd", DesignFiles.Ssd("Wave")));
        var shown = CaptureNotifications();

        await TestEnv.Get<IQuickImportService>().QuickImportAsync([zip]);
        Assert.Equal("Import Failed: Source directory not configured. Set it in Settings first.", shown.Last());
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(zip)!));
    }

    [AvaloniaFact]
    public async Task Quick_import_over_the_trial_cap_sends_the_designs_to_review()
    {
        await TestEnv.ResetAsync();
        // The database is filled to the cap, so neither design in the archive can be stored.
        for (var i = 0; i < TrialLimits.MaxDesigns; i++)
            TestEnv.AddDesign($"Stored {i}");
        var zip = DesignFiles.Zip(Path.Combine(Directory.CreateTempSubdirectory().FullName, "Pair.zip"),
            ("A/A.ssd", DesignFiles.Ssd("Anchor")), ("B/B.ssd", DesignFiles.Ssd("Bloom")));
        var scanPage = TestEnv.Get<ScanPageViewModel>();
        // Clearing first means the count below sees only rows that this import adds.
        scanPage.ScannedDesigns.Clear();

        await TestEnv.Get<IQuickImportService>().QuickImportAsync([zip]);
        Assert.All(scanPage.ScannedDesigns, d => Assert.Equal("Trial limit reached (5 designs).", d.ScanError));
        Assert.Equal(2, scanPage.ScannedDesigns.Count);
        using var db = TestEnv.Db();
        Assert.Equal(TrialLimits.MaxDesigns, await db.DesignEntries.CountAsync());
    }

    [AvaloniaFact]
    public async Task Dropping_zip_files_on_the_window_imports_them()
    {
        var root = await TestEnv.ResetAsync();
        var dir = Directory.CreateTempSubdirectory().FullName;
        var zip = DesignFiles.Zip(Path.Combine(dir, "Drop.zip"), ("Drop.ssd", DesignFiles.Ssd("Dropped Leaf")));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a design");
        var window = TestEnv.Get<MainWindow>();
        window.Show();

        var data = new DataTransfer();
        foreach (var path in new[] { zip, Path.Combine(dir, "notes.txt") })
            data.Add(DataTransferItem.CreateFile(await window.StorageProvider.TryGetFileFromPathAsync(path)));
        // Enter, over and drop are sent in that order, as a real drag would produce them.
        window.DragDrop(new Point(300, 300), RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        window.DragDrop(new Point(300, 300), RawDragEventType.DragOver, data, DragDropEffects.Copy, RawInputModifiers.None);
        window.DragDrop(new Point(300, 300), RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);

        // The import finishes after the drop returns, so the database is polled; only the zip is
        // copied, and the text file is ignored.
        await TestEnv.WaitUntil(() => { using var db = TestEnv.Db(); return db.DesignEntries.Any(d => d.PatternName == "Dropped Leaf"); });
        Assert.Equal(["Drop.zip"], Directory.GetFiles(root).Select(Path.GetFileName));
        window.Hide();
    }
}
