/// <summary>
/// Direction of a sync item, explicitly 0 to 6, with Unknown as zero.
/// </summary>
public enum SyncDirection : int
{
    Unknown = 0,
    Up = 1,
    Down = 2,
    Information = 3,
    Sync = 4,
    Backup = 5,
    BackupDown = 6
}
