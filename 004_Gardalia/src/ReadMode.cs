/// <summary>
/// Mode to use when opening files for reading.
/// </summary>
public enum ReadMode : short
{
    /// <summary>
    /// Read is zero and is the default mode.
    /// </summary>
    Read,
    Write
}
