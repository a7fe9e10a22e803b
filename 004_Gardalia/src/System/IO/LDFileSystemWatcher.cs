using System.Threading;
using Gardalia.Delegates;
using Gardalia.Interfaces;

namespace System.IO
{
	/// <summary>
	/// Watches a folder and reports each changed path through Changed. The events come from a back
	/// end: FSEvents on macOS, the .NET FileSystemWatcher elsewhere, nothing while disabled.
	/// </summary>
	public class LDFileSystemWatcher : IFileSystemWatcher, IDisposable
	{
		private ILDFileWatcher _watcher;
		private bool _enabled;
		private string _path;

		public LDFileSystemWatcher(string path)
		{
			_path = path;
			Filter = "*";
			IncludeSubdirectories = true;
			InternalBufferSize = 65536;
			NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
		}

		public event FileSystemWatcherChangedEvent Changed;

		public event ErrorEventHandler Error;

		public string Filter { get; set; }

		public bool IncludeSubdirectories { get; set; }

		public bool FilterDirectoryChanges { get; set; }

		public int InternalBufferSize { get; set; }

		public NotifyFilters NotifyFilter { get; set; }

		public string Path
		{
			get { return _path; }
			set
			{
				bool enabled = _enabled;
				EnableRaisingEvents = false;
				_path = value;
				EnableRaisingEvents = enabled;
			}
		}

		public bool EnableRaisingEvents
		{
			get { return _enabled; }
			set
			{
				if (value == _enabled)
					return;
				_enabled = value;
				if (value)
				{
					if (OperatingSystem.IsMacOS())
						_watcher = new FSEventWatcher();
					else
						_watcher = new DotNetFileWatcher();
				}
				else
				{
					ILDFileWatcher none;
					LDNullFileWatcher.GetInstance(out none);
					if (_watcher != null)
						_watcher.StopDispatching(this);
					_watcher = none;
				}
				_watcher.StartDispatching(this);
			}
		}

		internal void DispatchEvents(LDFileAction action, string path, ref RenamedEventArgs renameArgs)
		{
			if (!_enabled || string.IsNullOrEmpty(path))
				return;
			if (FilterDirectoryChanges && action == LDFileAction.Modified && Directory.Exists(path))
				return;
			FileSystemWatcherChangedEvent handler = Changed;
			if (handler != null)
				handler(this, path);
		}

		internal void OnError(Exception ex)
		{
			ErrorEventHandler handler = Error;
			if (handler != null)
				handler(this, new ErrorEventArgs(ex));
		}

		public void Dispose()
		{
			EnableRaisingEvents = false;
		}
	}

	/// <summary>
	/// Back end over System.IO.FileSystemWatcher (inotify on Linux).
	/// </summary>
	internal class DotNetFileWatcher : ILDFileWatcher
	{
		private FileSystemWatcher _fsw;

		public void StartDispatching(LDFileSystemWatcher fsw)
		{
			_fsw = new FileSystemWatcher(fsw.Path)
			{
				IncludeSubdirectories = fsw.IncludeSubdirectories,
				NotifyFilter = fsw.NotifyFilter,
				InternalBufferSize = fsw.InternalBufferSize
			};
			_fsw.Created += (s, e) => Dispatch(fsw, LDFileAction.Added, e.FullPath);
			_fsw.Deleted += (s, e) => Dispatch(fsw, LDFileAction.Removed, e.FullPath);
			_fsw.Changed += (s, e) => Dispatch(fsw, LDFileAction.Modified, e.FullPath);
			_fsw.Renamed += (s, e) =>
			{
				Dispatch(fsw, LDFileAction.RenamedOldName, e.OldFullPath);
				Dispatch(fsw, LDFileAction.RenamedNewName, e.FullPath);
			};
			_fsw.Error += (s, e) => fsw.OnError(e.GetException());
			_fsw.EnableRaisingEvents = true;
		}

		private static void Dispatch(LDFileSystemWatcher fsw, LDFileAction action, string path)
		{
			RenamedEventArgs args = null;
			fsw.DispatchEvents(action, path, ref args);
		}

		public void StopDispatching(LDFileSystemWatcher fsw)
		{
			if (_fsw != null)
			{
				_fsw.EnableRaisingEvents = false;
				_fsw.Dispose();
				_fsw = null;
			}
		}
	}
}
