//Client feature flags.
public enum Features : int
{
    /// <summary>
    /// Starts at 1, so zero means neither flag is set.
    /// </summary>
    CompressionOff = 1,
    CompressionOn = 2
}
