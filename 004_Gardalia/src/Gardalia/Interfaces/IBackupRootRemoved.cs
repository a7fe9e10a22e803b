/*
 * Event callback carrying the backup root removed from a backup set.
 */
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	public delegate void BackupRootRemovedDelegate(IBackupRoot removedBackupRoot);
}
