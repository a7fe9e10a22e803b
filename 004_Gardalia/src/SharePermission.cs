/// <summary>
/// Share access level; ViewOnly aliases ReadOnly, and both equal 1.
/// </summary>
public enum SharePermission : short
{
    ReadOnly = 1,
    ReadWrite,
    ViewOnly = ReadOnly
}
