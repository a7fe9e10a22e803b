/// <summary>
/// Icon codes in steps of 0x10; Hand, Stop, Warning and Information alias earlier values.
/// </summary>
public enum GardaliaMessageBoxIcon : int
{
    None = 0x00000000,
    Error = 0x00000010,
    Hand = Error,
    Stop = Error,
    Question = 0x00000020,
    Exclamation = 0x00000030,
    Warning = Exclamation,
    Asterisk = 0x00000040,
    Information = Asterisk,
    /// <summary>
    /// Success continues the same step at 0x50.
    /// </summary>
    Success = 0x00000050 //Special custom one.
}
