/// <summary>
/// Why a connection or session failed; None is last at 8, while zero is Unknown.
/// </summary>
public enum FailureReason : short
{
    Unknown,
    AuthRequired,
    ControlCommand,
    LoginFail,
    ConnectionTerminated,
    MaximumResendReached,
    MaximumStepsReached,
    CommsError,
    None
}
