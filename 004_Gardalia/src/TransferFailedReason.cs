/*
 * Reasons a transfer fails or is aborted, passed to TransferFinishedDelegate and
 * IDataTransferObject.Fail. Values are explicit and not contiguous: no member has 1 or 6, and the
 * abort reasons run from 13 to 27.
 */
using Gardalia;

public enum TransferFailedReason : int
{
    FileDeleted = 2,
    NotUploaded = 3,
    DataLocked = 4,
    Connection = 5,
    FileChanged = 7,
    TransferQueued = 8,
    Offline = 9,
    Unknown = 10,
    None = 11,
    Skipped = 12,
    AbortPriority = 13,
    AbortUser = 14,
    AbortFilesystem = 15,
    AbortOther = 16,
    AbortCacheCleanup = 17,
    AbortFile = 18,
    AbortSyncRequired = 19,
    AbortDelete = 20,
    AbortProgramming = 21,
    AbortFilechange = 22,
    AbortPriorityConnection = 23,
    AbortSoft = 24,
    AbortSoftfPriority = 25,
    AbortSync = 26,
    AbortQueue = 27
}
