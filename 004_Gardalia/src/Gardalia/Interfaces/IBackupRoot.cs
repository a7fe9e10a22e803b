namespace Gardalia.Interfaces
{
	/// <summary>
	/// A folder of the backup set, with the paths included and excluded below it.
	/// </summary>
	public interface IBackupRoot
	{
		string Path { get; }
	}
}
