/*
 * Runs the upload page: LoadPendingAsync fills Queue with designs whose status is NotUploaded or
 * Failed, sorted by pattern name, and StartUploadAsync reloads those entries by Id in a new
 * context and passes them to the orchestrator. Progress reports move the bar, set the current-item
 * text and update the Status of the queue row matched by pattern name. The cancellation source
 * exists only while an upload runs, so CancelUpload does nothing at other times. An empty queue
 * makes StartUploadAsync return at once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.Services;

namespace telmerel.PantographManager.ViewModels;

public partial class UploadPageViewModel : ObservableObject
{
    private readonly IUploadOrchestrator _orchestrator;
    private readonly IDbContextFactory<PantographDbContext> _dbFactory;
    /// <summary>
    /// Created at the start of each upload, then disposed and set to null in the finally block.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<UploadQueueItem> Queue { get; } = new();

    [ObservableProperty] private bool _isUploading;
    [ObservableProperty] private int _progressValue;
    [ObservableProperty] private int _progressMax = 100;
    [ObservableProperty] private string _statusText = "Select designs from the Design List, then upload here.";
    [ObservableProperty] private string _currentItemText = string.Empty;

    public UploadPageViewModel(IUploadOrchestrator orchestrator, IDbContextFactory<PantographDbContext> dbFactory)
    {
        _orchestrator = orchestrator;
        _dbFactory = dbFactory;
    }

    [RelayCommand]
    public async Task LoadPendingAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var pending = await db.DesignEntries
            .Where(d => d.UploadStatus == UploadStatus.NotUploaded || d.UploadStatus == UploadStatus.Failed)
            .OrderBy(d => d.PatternName)
            .ToListAsync();

        // The queue is rebuilt from scratch, so rows left over from an earlier upload are dropped.
        Queue.Clear();
        foreach (var entry in pending)
            Queue.Add(new UploadQueueItem(entry));

        StatusText = $"{pending.Count} designs ready to upload.";
    }

    [RelayCommand]
    private async Task StartUploadAsync()
    {
        if (Queue.Count == 0) return;

        _cts = new CancellationTokenSource();
        IsUploading = true;
        // One progress unit per queued design; with 12 rows the bar runs from 0 to 12.
        ProgressMax = Queue.Count;
        ProgressValue = 0;

        // Load design entries from queue
        var ids = Queue.Select(q => q.Id).ToList();
        List<DesignEntry> entries;
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            // Designs deleted since the queue was loaded are simply absent here, so fewer entries
            // than ProgressMax may be uploaded.
            entries = await db.DesignEntries.Where(d => ids.Contains(d.Id)).ToListAsync();
        }

        var progress = new Progress<UploadProgress>(p =>
        {
            ProgressValue = p.Completed;
            CurrentItemText = $"{p.CurrentItem}: {p.Status}";
            // Reports are posted, so the last ones can arrive after the result is shown; those
            // leave the result in place.
            if (IsUploading) StatusText = $"Uploading {p.Completed}/{p.Total}...";

            // Rows are matched by pattern name, so if two rows share a name only the first one's
            // status changes.
            var qItem = Queue.FirstOrDefault(q => q.PatternName == p.CurrentItem);
            if (qItem is not null)
                qItem.Status = p.Status;
        });

        try
        {
            await _orchestrator.UploadDesignsAsync(entries, progress, _cts.Token);
            StatusText = "Upload complete!";
        }
        catch (OperationCanceledException)
        {
            // This clause must stay before the general Exception clause, or cancellation would be
            // reported as an error.
            StatusText = "Upload cancelled.";
        }
        catch (Exception ex)
        {
            StatusText = $"Upload error: {ex.Message}";
        }
        finally
        {
            // Clearing this flag makes progress reports that arrive late leave the final
            // StatusText alone.
            IsUploading = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelUpload() => _cts?.Cancel();
}

public partial class UploadQueueItem : ObservableObject
{
    public int Id { get; }
    [ObservableProperty] private string _patternName;
    [ObservableProperty] private string _designerName;
    [ObservableProperty] private string _status;

    public UploadQueueItem(DesignEntry entry)
    {
        // The Id is kept so StartUploadAsync can reload the entry; the status starts as the enum
        // name and is later replaced by progress status text.
        Id = entry.Id;
        _patternName = entry.PatternName;
        _designerName = entry.DesignerName;
        _status = entry.UploadStatus.ToString();
    }
}
