/*
 * File system watcher abstraction whose Changed event passes the watcher and path, with an Error
 * event plus filter, path, subdirectory and buffer settings.
 */
namespace Gardalia.Interfaces
{
	using Gardalia.Delegates;
	using System.IO;

	public interface IFileSystemWatcher
	{
		event FileSystemWatcherChangedEvent Changed;

		event ErrorEventHandler Error;

		string Filter { get; set; }

		bool IncludeSubdirectories { get; set; }

		bool EnableRaisingEvents { get; set; }

		bool FilterDirectoryChanges { get; set; }

		string Path { get; set; }

		int InternalBufferSize { get; set; }

		NotifyFilters NotifyFilter { get; set; }
	}
}
