/// <summary>
/// Video conversion quality choices, numbered 1 to 3.
/// </summary>
public enum VideoQuality : short
{
    FLVHigh = 1,
    FLVLow,
    Iphone
}
