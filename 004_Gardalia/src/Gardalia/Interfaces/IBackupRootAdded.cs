/*
 * Event callback carrying the backup root just added to a backup set.
 */
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	public delegate void BackupRootAddedDelegate(IBackupRoot newBackupRoot);
}
