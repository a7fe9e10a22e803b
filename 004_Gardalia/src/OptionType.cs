/// <summary>
/// Represents different types of backup options for access from Assassin.
/// </summary>
public enum OptionType : int
{
    /// <summary>
    /// No option is selected.
    /// </summary>
    None = 0,
    /// <summary>
    /// Direct Upload option.
    /// </summary>
    DirectUpload,
    /// <summary>
    /// Live Backup (existing) option.
    /// </summary>
    LiveBackup
}
