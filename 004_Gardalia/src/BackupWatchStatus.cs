/// <summary>
/// Represents the watch status of an item that may be included in the backup set locally.
/// </summary>
public enum BackupWatchStatus : int
{
    /// <summary>
    /// Path is neither included nor excluded.
    /// </summary>
    None,

    /// <summary>
    /// Path is watched.
    /// </summary>
    Watched,
    
    /// <summary>
    /// Path is watched, but has exclusions.
    /// </summary>
    WatchedWithExclusions,
    
    /// <summary>
    /// Path is not watched, but one or more child paths are watched.
    /// </summary>
    HasWatchedChildren,

    /// <summary>
    /// Path is excluded.
    /// </summary>
    Excluded,
    WatchedWithInclusions,
    WatchedExcluded
}
