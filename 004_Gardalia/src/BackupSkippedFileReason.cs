/// <summary>
/// Two enums describe skipped backup files: the stage skipped, and why.
/// </summary>
public enum BackupSkipType : short
{
    Hash,
    Upload,
    Other
}

/// <summary>
/// Reasons come in groups: 0 to 2, then 10 to 13, then Other at 20.
/// </summary>
public enum BackupSkippedFileReason : short
{
    AccessDenied,
    DirectoryNotFound,
    FileNotFound,
    InUse = 10,
    Changing,
    DiskError,
    UploadError,
    Other = 20,
}
