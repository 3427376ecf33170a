namespace telmerel.PantographManager.Services;

/// <summary>
/// Counts of a pull or full sync; LimitSkipped counts the items left out by the trial cap.
/// </summary>
public record SyncResult(
    int Pulled,
    int Created,
    int Updated,
    int Conflicts,
    List<SyncConflict> ConflictItems,
    int LimitSkipped);
