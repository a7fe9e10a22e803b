namespace Gardalia.Interfaces
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Gardalia.Objects;

	/// <summary>
	/// This is the delegate used by the BackupSetProxy callbacks. The sole argument is the success code resulting from a commit.
	/// </summary>
	public delegate void BackupSetCommitCallback(BackupResult backupResult);

	/// <summary>
	/// Changes made through the proxy are only sent to the daemon when one of the Commit methods is
	/// called.
	/// </summary>
	public interface IBackupSetProxy
	{
		/// <summary>
		/// Back set this proxy operates upon.
		/// </summary>
		IBackupSet BackupSet { get; set; }

		/// <summary>
		/// Commit all changes in the set to the daemon.
		/// </summary>
		void Commit();

		/// <summary>
		/// Commit all changes in the set to the daemon with a progress dialog.
		/// </summary>
		void Commit(IFileProgress progressDlg);

		/// <summary>
		/// Clear all items in the set.
		/// </summary>
		void Clear();

		/// <summary>
		/// Attempt a commit, logging all exceptions rather than throwing them.
		/// </summary>
		/// <returns>True if the commit succeeds, false if it fails.</returns>
		bool CommitNoThrow();

		/// <summary>
		/// Commits all changes in the set to the daemon on a background thread and calls the callback.
		/// </summary>
		/// <param name="callback">Callback to call with the result once the commit thread has completed - must be Control.Invoked if interacting with a form.</param>
		void CommitAsync(IFileProgress progressDlg, BackupSetCommitCallback callback);

		/// <summary>
		/// Backup settings exposed through the proxy.
		/// </summary>
		bool ShowBackupOverlays { get; set; }

		/// <summary>
		/// Time between backup scans.
		/// </summary>
		long BackupScanPeriod { get; set; }

		/// <summary>
		/// File extensions that backup skips.
		/// </summary>
		List<string> BackupExcludedExtensions { get; set; }

		bool FolderWatchersEnabled { get; set; }

		bool BackupScanFiltering { get; set; }

		DateTime BackupStartTime { get; set; }

		DateTime BackupEndTime { get; set; }

		/// <summary>
		/// The root paths in the set.
		/// </summary>
		List<string> RootNodes { get; set; }
		/// <summary>
		/// Has only a getter, so callers change the list itself rather than replacing it.
		/// </summary>
		List<BackupExclusion> ServerExclusions { get; }

		/// <summary>
		/// The type is different from BackupExcludedExtensions, which is a list of strings.
		/// </summary>
		List<LocalBackupExclusions> ExcludedExtensions { get; set; }
	}
}
