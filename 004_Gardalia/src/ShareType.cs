/// <summary>
/// Share visibility; None is explicitly zero, then Public, Private and Inherited.
/// </summary>
public enum ShareType : short
{
    None = 0,
    Public,
    Private,
    Inherited
}
