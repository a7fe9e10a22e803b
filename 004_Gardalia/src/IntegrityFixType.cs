/// <summary>
/// Kinds of integrity repair, numbered from 1, so zero names none.
/// </summary>
public enum IntegrityFixType : short
{
    PhysicalFileCreated = 1,
    MovedToRecovery,
    FileUpdated,
    ServerItemCreated,
    ClientItemCreated,
    DataLost,
    FileDeleted,
    DownSyncAdded,
    FolderUndeleted
}
