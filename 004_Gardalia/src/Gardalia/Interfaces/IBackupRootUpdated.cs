/*
 * Event callback carrying the backup root updated within a backup set.
 */
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	public delegate void BackupRootUpdatedDelegate(IBackupRoot updatedBackupRoot);
}
