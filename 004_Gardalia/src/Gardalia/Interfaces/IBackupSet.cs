namespace Gardalia.Interfaces
{
	using System;
	using System.Collections;
	using Gardalia.Objects;

	/// <summary>
	/// Represents a collection of paths which can be watched for changes and backed up.
	/// </summary>
	public interface IBackupSet
	{
		/// <summary>
		/// Creates a copy of this set.
		/// </summary>
		/// <returns>Copied backup set.</returns>
		IBackupSet Clone();

		/// <summary>
		/// Collection of backup roots in the set.
		/// </summary>
		ICollection BackupRoots { get; }

        /// <summary>
        /// The paths of the roots, separate from the BackupRoots collection.
        /// </summary>
        ICollection BackupRootPaths { get; }

        /// <summary>
        /// Occurs when a backup root is added to the set.
        /// </summary>
        event BackupRootAddedDelegate OnBackupRootAdded;

        /// <summary>
        /// Occurs when a backup root is removed from the set.
        /// </summary>
        event BackupRootRemovedDelegate OnBackupRootRemoved;

        /// <summary>
        /// Occurs when a backup root is updated in the set.
        /// </summary>
        event BackupRootUpdatedDelegate OnBackupRootUpdated;

		/// <summary>
		/// Test if a given path is considered part of the backup set
		/// </summary>
		/// <param name="path">Path to test for.</param>
		/// <returns>True if the path or any ancestor is in the backup set, false otherwise.</returns>
		bool Contains(string path);

		/// <summary>
		/// Adds the given path for backup.
		/// </summary>
		/// <param name="path">Local path to add for backup.</param>
		/// <returns>True if the path could be included, false otherwise.</returns>
		bool AddBackupRoot(string path, bool hidden);

		/// <summary>
		/// Includes a path for back up.
		/// </summary>
		/// <param name="path">Path to include for backup.</param>
		/// <returns>String value of the new BackupRoot node.</returns>
		string IncludePathForBackup(string path);

		/// <summary>
		/// Includes a path for back up.
		/// </summary>
		/// <param name="path">Path to include for backup.</param>
		/// /// <param name="hidden">Should be true if this is a hidden root entry.</param>
		/// <returns>String value of the new BackupRoot node.</returns>
		string IncludePathForBackup(string path, bool hidden);

		/// <summary>
		/// Adds a path to be an exclusion.
		/// </summary>
		/// <param name="path">Path to include for exclusion.</param>
		/// <returns>String value of the new Exclusion node.</returns>
		string ExcludePathForBackup(string path);

		/// <summary>
		/// Determines if a path is included for backup.
		/// </summary>
		/// <param name="path">Local path to be tested.</param>
		/// <param name="isFile">Set to true if we are testing a file.</param>
		/// <returns>Returns true if the path is watched and not excluded.</returns>
		bool IsIncludedForBackup(string path, bool isFile);

		/// <summary>
		/// Determines if a path is included for backup.
		/// </summary>
		/// <param name="path">Local path to be tested.</param>
		/// <param name="isFile">Set to true if we are testing a file.</param>
		/// <param name="checkExclusions">If true, will also make sure the path isn't excluded, otherwise will say true if there is an inclusion anywhere in the path hierarchy.</param>
		/// <returns>Returns true if the path is watched and not excluded.</returns>
		bool IsIncludedForBackup(string path, bool isFile, bool checkExclusions);

    /// <summary>
    /// Determines a watch status of a path.
    /// </summary>
    /// <param name="path">Local path to be tested.</param>
    /// <param name="isFile">Set to true if we are testing a file.</param>
    /// <returns>Enumeration representing the path's watch status.</returns>
    BackupWatchStatus GetWatchStatus(string path, bool isFile);
    
    /// <summary>
		/// Calculates the difference between the current set and anohter.
		/// </summary>
		/// <param name="other">Set to compare to.</param>
		/// <returns>BackupSetChanges object representing added and removed items.</returns>
		BackupSetChanges DiffFrom(IBackupSet other);

		/// <summary>
		/// Determine if a given local path has already been added by a user
		/// </summary>
		bool IsNetworkDeviceAlreadySelected(string path);

		/// <summary>
		/// Returns the backup root that applies to the given path.
		/// </summary>
		IBackupRoot FindBackupRootForPath(string path);

		/// <summary>
		/// Removes all roots from the set.
		/// </summary>
		void Clear();
	}
}
