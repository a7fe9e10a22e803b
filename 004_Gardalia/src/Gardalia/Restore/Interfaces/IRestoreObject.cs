/*
 * An entry in a restore set, known by path and ID.
 */
namespace Gardalia.Restore.Interfaces
{
	public interface IRestoreObject
	{
		string Path { get; }
		string ID { get; }
	}
}
