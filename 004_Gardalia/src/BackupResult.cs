/// <summary>
/// Outcome codes handed to BackupSetCommitCallback after a commit, numbered 1 to 4, so zero names
/// none.
/// </summary>
public enum BackupResult : short
{
    AllSucceeded = 1,
    BackupsExist,
    AllFailed,
    SomeFailed
}
