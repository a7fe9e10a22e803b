/// <summary>
/// Video conversion status; NotQueued is -1, so zero means Pending.
/// </summary>
public enum VideoStatus : short
{
    NotQueued = -1,
    Pending = 0,
    Converting = 1,
    Converted = 2,
    DRMError = 3,
    Requeued = 4,
    CantConvert = 5
}
