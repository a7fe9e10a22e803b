/// <summary>
/// Kinds of file change numbered from Create = 1, so zero names no change.
/// </summary>
public enum ChangeType : short
{
    Create = 1,
    Move,
    Delete,
    Rename,
    Contents,
    Update,
    Duplicate,
    Upload,
    Ready
}
