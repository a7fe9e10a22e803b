/*
 * Wraps a restore set and commits it: blocking, with a progress dialog, returning bool, or
 * asynchronously with a result callback.
 */
using System;

namespace Gardalia.Restore.Interfaces
{
	public interface IRestoreSetProxy
	{
		IRestoreSet RestoreSet { get; }
		void Commit();
		void Commit(IFileProgress ProgressDlg);
		bool CommitNoThrow();
		void CommitAsync(IFileProgress progressDlg, RestoreSetCommitCallback Callback);

		DateTime? ScheduledRestoreTime { get; set; }
	}
}
