/// <summary>
/// Which server timestamp is meant, numbered 1 to 4, so zero names none.
/// </summary>
public enum ServerTimeType : int
{
    Sync = 1,
    Downloads,
    Sharing,
    Integrity
}
