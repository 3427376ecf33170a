/*
 * Declares syncing a collection by id: pulling all items, pushing one DesignEntry, running a full
 * sync, and pushing pending entries with an int result.
 */
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services;

public interface IWixSyncService
{
    Task<SyncResult> PullAllItemsAsync(
        string collectionId,
        IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Unlike the other three calls, this takes no progress reporter and returns no result.
    /// </summary>
    Task PushItemAsync(
        string collectionId,
        DesignEntry entry,
        CancellationToken ct = default);

    Task<SyncResult> FullSyncAsync(
        string collectionId,
        IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default);

    Task<int> PushPendingAsync(
        string collectionId,
        IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default);
}
