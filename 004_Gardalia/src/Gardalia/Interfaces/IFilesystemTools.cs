/*
 * Path change notifications, each stating whether the item is a folder and carrying a NotifyCbFs
 * flag.
 */
namespace Gardalia.Interfaces
{
	public interface IFilesystemTools
	{
		void NotifyFileAdded(string path, bool isFolder, bool NotifyCbFs);

		void NotifyFileRemoved(string path, bool isFolder, bool NotifyCbFs);

		void NotifyFileMoved(string oldpath, string newpath, bool isfolder, bool NotifyCbFs);

		void NotifyFileChanged(string path, bool isfolder, bool NotifyCbFs);
	}
}
