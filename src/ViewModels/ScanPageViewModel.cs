/*
 * Drives the scan page. A scan clears the list, streams scanned designs from the configured source
 * directory into a collection, and reports progress text and a busy flag back to the UI thread.
 * Select-all toggles only rows that can still be imported. Import filters the selection again and
 * checks names and the trial cap against the database. It adds the new entries with one save and
 * marks each row so it cannot be imported twice.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Helpers;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.Services;

namespace telmerel.PantographManager.ViewModels;

public partial class ScanPageViewModel : ObservableObject
{
    private readonly IDesignScanner _scanner;
    private readonly ISettingsService _settingsService;
    private readonly IDbContextFactory<PantographDbContext> _dbFactory;

    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private string _statusText = "Ready to scan.";
    [ObservableProperty] private bool _selectAll;
    [ObservableProperty] private ScannedDesignItem? _selectedDesign;
    /// <summary>
    /// Rows for the latest scan, cleared when each scan starts and filled from the continuation
    /// once the scanner returns.
    /// </summary>
    public DispatcherObservableCollection<ScannedDesignItem> ScannedDesigns { get; } = new DispatcherObservableCollection<ScannedDesignItem>();

    public ScanPageViewModel(IDesignScanner scanner, ISettingsService settingsService, IDbContextFactory<PantographDbContext> dbFactory)
    {
        _scanner = scanner;
        _settingsService = settingsService;
        _dbFactory = dbFactory;
    }

    [RelayCommand]
    private void Scan()
    {
        // The command returns at once without waiting for the scan. It starts on the UI thread, so
        // the progress below posts its reports there in order, while the designs are read off the
        // UI thread in the continuation.
        StartScan();
    }
    
    private void StartScan()
    {
        // Each callback posts through the Avalonia dispatcher, so StatusText and IsScanning are
        // set on the UI thread even when reported from the continuations.
        IProgress<string> progress = new Progress<string>(msg =>
        {
            Dispatcher.UIThread.Post(() => StatusText = msg);
        });
        IProgress<bool> scanStatus = new Progress<bool>(stat =>
        {
            Dispatcher.UIThread.Post(() => IsScanning = stat);
        });
        scanStatus.Report(true);

        ScannedDesigns.Clear();
        var sourceDir = _settingsService.GetSourceDirectory();
        progress.Report($"Scanning {sourceDir}...");

        try
        {
            // The second continuation runs whether the first one succeeds or fails, and shows the
            // failure of the scan or of reading its results. The catch below only sees
            // exceptions thrown before the continuations are attached.
            _scanner.ScanDirectoryStreamAsync(sourceDir, progress, CancellationToken.None)
                .ContinueWith(x =>
                {
                    int total = 0, withErrors = 0, alreadyImported = 0;
                    // If the scan faulted, reading Result throws, which faults this continuation
                    // and passes the error on to the next one.
                    foreach (var design in x.Result)
                    {
                        ScannedDesigns.Add(new ScannedDesignItem(design, sourceDir));
                        total++;
                        if (design.ScanError != null) withErrors++;
                        if (design.AlreadyImported) alreadyImported++;
                        // Reported once per design, so the status text counts up while rows are
                        // added.
                        progress.Report($"Scanned {total} designs...");
                    }
                    progress.Report(
                        $"Found {total} designs ({alreadyImported} imported, {withErrors} errors)."
                    );
                }).ContinueWith(t=>
                {
                    // GetBaseException unwraps the AggregateException, so the message shown is the
                    // innermost error rather than the wrapper's text.
                    if (t.Exception != null) progress.Report($"Error scanning: {t.Exception.GetBaseException().Message}");
                    // Clears the busy flag whether the scan and reading its results succeeded or
                    // failed.
                    scanStatus.Report(false);
                });
        }
        catch (Exception ex)
        {
            progress.Report($"Error scanning: {ex.Message}");
            scanStatus.Report(false);
        }
    }

    /// <summary>
    /// Runs whenever SelectAll changes. Rows already imported or with a scan error keep their
    /// current selection.
    /// </summary>
    partial void OnSelectAllChanged(bool value)
    {
        foreach (var design in ScannedDesigns.Where(d => !d.AlreadyImported && d.ScanError == null))
            design.IsSelected = value;
    }

    [RelayCommand]
    private async Task ImportSelectedAsync()
    {
        // Rows can also be checked one by one, so the same filter is applied here and a checked
        // row that is imported or has a scan error is ignored.
        var selected = ScannedDesigns.Where(d => d.IsSelected && !d.AlreadyImported && d.ScanError == null).ToList();

        if (selected.Count == 0)
        {
            StatusText = "No new designs selected.";
            return;
        }

        using var db = await _dbFactory.CreateDbContextAsync();

        // Trial cap is enforced against the actual DB count (not the in-memory selection) so importing
        // multiple times can't bypass the cap. When already at the cap we skip the query entirely.
        var existingCount = await db.DesignEntries.CountAsync();
        // Example: 3 stored designs leave 2 slots, while 7 stored give -2, which is clamped to 0.
        var remainingSlots = Math.Max(0, 5 - existingCount);

        if (remainingSlots == 0)
        {
            StatusText = $"Trial limit reached ({TrialLimits.MaxDesigns} designs). No designs imported.";
            return;
        }

        var selectedNames = selected.Select(s => s.PatternName).ToList();
        // Only names in the selection are fetched, and the hash set gives a quick membership check
        // for each row in the loop.
        var existingNames = (await db.DesignEntries
            .Where(d => selectedNames.Contains(d.PatternName))
            .Select(d => d.PatternName)
            .ToListAsync())
            .ToHashSet();

        var imported = 0;
        var skipped = 0;
        var limitHit = 0;

        foreach (var item in selected)
        {
            // Checked before the cap, so designs already in the database count as skipped, not as
            // limit hits. Names imported earlier in this loop are added to the set, so a second
            // selected row with the same pattern name is skipped too.
            if (existingNames.Contains(item.PatternName))
            {
                item.AlreadyImported = true;
                skipped++;
                continue;
            }

            // Example: 4 selected, 1 already stored and 2 slots give 1 skipped, 2 imported and 1
            // limit hit.
            if (imported >= remainingSlots)
            {
                limitHit++;
                continue;
            }

            var entry = new DesignEntry
            {
                PatternName = item.PatternName, EmbeddedName = item.EmbeddedName, DesignerName = item.DesignerName,
                ProductCode = item.ProductCode, Copyright = item.Copyright, Vendor = item.Vendor, Website = item.Website,
                HasVideo = item.HasVideo, PreviewImagePath = item.PreviewImagePath, SourcePath = item.SourcePath,
                SourceType = item.SourceType
            };

            db.DesignEntries.Add(entry);
            existingNames.Add(item.PatternName);
            item.AlreadyImported = true;
            imported++;
        }

        // Single save for the entire batch
        await db.SaveChangesAsync();

        // With the example above the text reads "Imported 2 designs, 1 already existed, 1 skipped
        // — trial limit of" followed by the limit and a period. A single import drops the plural
        // s.
        var parts = new System.Collections.Generic.List<string>
        {
            $"Imported {imported} design{(imported == 1 ? "" : "s")}"
        };
        if (skipped > 0) parts.Add($"{skipped} already existed");
        if (limitHit > 0) parts.Add($"{limitHit} skipped — trial limit of {TrialLimits.MaxDesigns}");

        StatusText = string.Join(", ", parts) + ".";
    }
}
