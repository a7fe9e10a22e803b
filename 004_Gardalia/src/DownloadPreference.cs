//Preferences for how to manage downloads.
public enum DownloadPreference : short
{
    /// <summary>
    /// Starts at 1, so a default zero value is not a valid preference.
    /// </summary>
    Download = 1,
    KeepOnline,
    None
}
