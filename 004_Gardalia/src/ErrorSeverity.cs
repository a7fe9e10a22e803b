/// <summary>
/// Error kinds held in an int; Reinstall is zero, the default value.
/// </summary>
public enum ErrorSeverity : int
{
    Reinstall,
    Retry,
    Restart,
    ShuttingDown,
    AlreadyRunning,
    CouldNotPresync,
    IntegrityCheckFailed
}
