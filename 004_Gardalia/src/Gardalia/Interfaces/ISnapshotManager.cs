using System;
using System.IO;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface to manage snapshot copies of the drive.
    public interface ISnapshotManager
    {
        // Summary:
        //     Occurs when [on log event].
        event Action<string> OnLogEvent;

        // Summary:
        //     Gets or sets a value indicating whether [create on first access].
        //
        // Value:
        //     <c>true</c> if [create on first access]; otherwise, <c>false</c>.
        bool CreateOnFirstAccess
        {
            // When true, a snapshot is made the first time it is needed.
            get;
            // Setting it changes when snapshots are made.
            set;
        }

        // Summary:
        //     Closes all Snapshot volumes.
        void CloseAll();

        // Summary:
        //     Gets the file details.
        //
        // Parameters:
        //   path:
        //
        //   size:
        //
        //   LastWriteTime:
        //
        // Returns:
        //     if the file exists
        bool GetFileDetails(string path, out long size, out DateTime LastWriteTime);

        // Summary:
        //     Creates the snapshot.
        //
        // Parameters:
        //   drive:
        //
        // Returns:
        //     if the snapshot exists
        bool CreateSnapshot(string drive);

        // Summary:
        //     Deletes the snapshot.
        //
        // Parameters:
        //   drive:
        //
        //   forceDelete:
        void DeleteSnapshot(string drive, bool forceDelete);

        // Summary:
        //     Opens stream to file located at path on snapshot of original.
        //
        // Parameters:
        //   path:
        //
        // Returns:
        //     Stream.
        Stream OpenFile(string path);

        // Summary:
        //     Tests the connection to the snapshot service.
        //
        // Returns:
        //     true if success.
        bool TestConnection();
    }
}
