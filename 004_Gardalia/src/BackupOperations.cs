/// <summary>
/// Backup operation codes held in an int, with Copy as 1 and Delete as 2.
/// </summary>
public enum BackupOperations : int
{
    Copy = 1,
    Delete,
}
