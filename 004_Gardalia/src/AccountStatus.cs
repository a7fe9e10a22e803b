/// <summary>
/// Account states stored as a short; Unknown is zero, so a default value reads as Unknown.
/// </summary>
public enum AccountStatus : short
{
    Unknown,
    Active,
    Suspended,
    Disabled,
    Closed,
    Locked,
}
