/// <summary>
/// Overall sync state; InSync is zero, so a default value reads as in sync.
/// </summary>
public enum SyncState : short
{
    InSync,
    DownSync,
    UpSync,
    Both,
    Offline,
    OfflinePending,
    None,
}
