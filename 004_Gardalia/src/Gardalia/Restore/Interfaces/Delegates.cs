/*
 * Delegate signatures for restore-set events (an object added, removed or added as excluded) and
 * for reporting a commit's result.
 */
using Gardalia.Restore.Enumerations;

namespace Gardalia.Restore.Interfaces
{
	public delegate void RestoreLeafAddedDelegate(IRestoreObject NewRestoreObject);
	public delegate void RestoreLeafRemovedDelegate(IRestoreObject RemovedRestoreObject);
	public delegate void RestoreLeafAddExclusiveDelegate(IRestoreObject NewRestoreExcludedObject);
	public delegate void RestoreSetCommitCallback(RestoreResult RestoreResult);
}
