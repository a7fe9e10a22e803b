//Options for file uploads.
public enum UploadType : short
{
    /// <summary>
    /// Starts at 1, so a default zero value is not a valid upload type.
    /// </summary>
    Full = 1,
    Delta
}
