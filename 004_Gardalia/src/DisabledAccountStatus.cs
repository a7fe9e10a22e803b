/// <summary>
/// Reason given for a disabled account, numbered from 1, so zero names none.
/// </summary>
public enum DisabledAccountStatus : short
{
    ContactGardalia = 1,
    IllegalFiles
}
