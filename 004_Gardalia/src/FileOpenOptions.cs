//Options of how to handle opening files.
public enum FileOpenOptions : int
{
    /// <summary>
    /// Starts at 1; UploadNow takes the next value, 4.
    /// </summary>
    OpenOnline = 1,
    OpenLocal,
    None,
	UploadNow
}
