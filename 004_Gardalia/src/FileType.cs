/// <summary>
/// Item kind; eFile is an alias with the same value as File, 1.
/// </summary>
public enum FileType : short
{
    Unknown,
    File,
    Folder,
    eFile = File
}
