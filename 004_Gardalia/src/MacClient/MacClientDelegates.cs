/*
 * Mac client callbacks: team folder count, pre-sync start for a root ID, and quit.
 */
namespace MacClient
{
	public delegate int GetTeamFolderCountDelegate();
	public delegate void StartPreSyncDelegate(string RootId);
	public delegate void QuitDelegate();
}
