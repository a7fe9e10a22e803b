/// <summary>
/// Ways to settle a conflict, used by IConfiguration's ResolveSyncConflict and ResolveDataConflict.
/// </summary>
public enum ConflictResolutionType : int
{
    Unknown = 0,
    TakeClient = 1,
    TakeServer = 2,
    CreateDuplicate = 3,
    MoveClient = 4,
    MoveServer = 5,
}
