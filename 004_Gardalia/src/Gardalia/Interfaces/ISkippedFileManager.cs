using System;
using System.Collections.Generic;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface to manage a list of skipped files during a Backup operation
    public interface ISkippedFileManager
    {
        // Summary:
        //     Gets the number of skipped files
        int SkippedFiles { get; }

        // Summary:
        //     Gets the size in bytes of the skipped files
        long SkippedFileBytes { get; }

        // Summary:
        //     Registers a failed transfer
        void RegisterFailure(string fileid, long size, BackupSkipType skipType, BackupSkippedFileReason skipReason);

        // Summary:
        //     Registers a successful transfer
        void RegisterSuccess(string fileid, BackupSkipType skipType);

        // Summary:
        //     Clears the list of data
        void ClearAll();

        // Summary:
        //     Removes an item from the fail list
        void RemoveItem(string fileid);

        /// <summary>
        /// Each tuple pairs a file id with why it was skipped.
        /// </summary>
        IEnumerable<Tuple<string, BackupSkippedFileReason>> GetSkippedList();
    }
}
