/*
 * Signature for a function mapping a path to its restore status.
 */
using Gardalia.Restore.Enumerations;

namespace Gardalia.Restore.Utilities
{
	public delegate RestoreStatus CheckRestoreStatusDelegate(string path);
}
