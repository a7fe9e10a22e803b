/*
 * Change callback carrying the watcher that raised it and the changed path.
 */
namespace Gardalia.Delegates
{
	using Gardalia.Interfaces;

	public delegate void FileSystemWatcherChangedEvent(IFileSystemWatcher watcher, string path);
}
