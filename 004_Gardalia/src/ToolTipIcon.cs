/// <summary>
/// Tooltip icon kinds; None is zero, then Info, Warning and Error.
/// </summary>
public enum ToolTipIcon : int
{
    None,
    Info,
    Warning,
    Error
}
