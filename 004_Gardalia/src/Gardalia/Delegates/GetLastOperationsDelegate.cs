/*
 * Returns recent operation texts, also reporting sync state and queue count through out
 * parameters.
 */
namespace Gardalia.Delegates
{
	public delegate string[] GetLastOperationsDelegate(out SyncState state, out int queuecount );
}
