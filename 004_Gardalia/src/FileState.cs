/// <summary>
/// File state numbered from New = 1 to Normal = 4, so zero names none.
/// </summary>
public enum FileState : short
{
    New = 1,
    Deleted,
    Changed,
    Normal
}
