/// <summary>
/// Button sets for a message box; OK is zero, the default.
/// </summary>
public enum GardaliaMessageBoxButtons : int
{
    OK,
    OKCancel,
    YesNo,
    RetryCancel
}
