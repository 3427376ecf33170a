using telmerel.PantographManager.Models;
using System.Collections.Generic;

namespace telmerel.PantographManager.Services;

/// <summary>
/// Detected issues during <see cref="IWixSyncService.FullSyncAsync"/>.
/// </summary>
public record SyncConflict(
    DesignEntry LocalEntry,
    Dictionary<string, object?> WixData);

/// <summary>
/// Progress report from <see cref="IWixSyncService.FullSyncAsync"/>.
/// </summary>
public record SyncProgress(int Processed, int Total, string? CurrentItem);
