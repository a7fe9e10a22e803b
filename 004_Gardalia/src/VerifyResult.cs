/// <summary>
/// Verification outcome; Verified is zero, the default, followed by four failure kinds.
/// </summary>
public enum VerifyResult : int
{
    Verified = 0,
    Failed,
    ConnectionError,
    InvalidAccount,
    OtherError
}
