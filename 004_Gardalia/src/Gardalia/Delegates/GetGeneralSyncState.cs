namespace Gardalia.Delegates
{
	//Gets the state of the sync.
	public delegate SyncState GetGeneralSyncState();
}
