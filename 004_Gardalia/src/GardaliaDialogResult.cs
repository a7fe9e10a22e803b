//Result of a gardalia dialog.
public enum GardaliaDialogResult : int
{
    /// <summary>
    /// None is zero and is the default value before the dialog closes.
    /// </summary>
    None = 0,
    OK = 1,
    Cancel,
    Abort,
    Retry,
    Ignore,
    Yes,
    No
}
