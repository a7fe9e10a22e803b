/*
 * Set of files chosen for restore, with events as leaves are added, removed or added as excluded;
 * Values is a non-generic ICollection, so items need casting.
 */
using System.Collections;
using File = Gardalia.Restore.Objects.File;
using Gardalia.Restore.Enumerations;

namespace Gardalia.Restore.Interfaces
{
	public interface IRestoreSet
	{
		ICollection Values { get; }
		event RestoreLeafAddedDelegate OnRestoreLeafAdded;
		event RestoreLeafRemovedDelegate OnRestoreLeafRemoved;
		event RestoreLeafAddExclusiveDelegate OnRestoreLeafAddExclusive;

		bool IncludePathForRestore(File File, string Path);
		
		void ClearRestoreSet();
		int TotalPathCount();

		Gardalia.Restore.Enumerations.RestoreWatchStatus GetWatchStatus(string ID, string Path);
	}
}
