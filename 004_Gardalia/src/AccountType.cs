/// <summary>
/// Account kinds numbered upward from Trial = 1; Unknown is -1 and Unregistered is -2, so zero
/// names no member.
/// </summary>
public enum AccountType : short
{
    Trial = 1,
    Standard,
    Enterprise,
    Sharing,
    Pro,
    Testing,
    Beta,
    BusinessMaster,
    BusinessUser,
    Gardalia,
    BusinessSharing,
    BusinessPublic,
    Unknown = -1,
    Unregistered = -2,
}
