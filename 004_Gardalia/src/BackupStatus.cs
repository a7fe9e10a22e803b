/// <summary>
/// Represents the status of an item included in the backup set server-side.
/// </summary>
public enum BackupStatus : short
{
    /// <summary>
    /// NotSet is zero, so it is the value a field has before anything assigns it.
    /// </summary>
    NotSet,
    Unknown,
    Excluded,
    BackedUp,
    BackingUp,
    BackupPending,
    NotBackedUp
}
