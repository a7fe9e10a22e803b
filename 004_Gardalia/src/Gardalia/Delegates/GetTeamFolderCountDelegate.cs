/*
 * Callback that returns the number of team folders as an int.
 */
namespace Gardalia.Delegates
{
	public delegate int GetTeamFolderCountDelegate();
}
