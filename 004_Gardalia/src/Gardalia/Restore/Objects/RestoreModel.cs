using System;
using System.Collections;
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Restore.Interfaces;

namespace Gardalia.Restore.Enumerations
{
	public enum ObjectType : short { Unknown = 0, File = 1, Directory = 2, Computer = 3 }
	public enum RestoreWatchStatus { None, Watched, WatchedWithExclusions, HasWatchedChildren }
	public enum RestoreResult { AllSucceeded, SomeFailed, Cancelled }
	public enum RestoreStatus { Idle, Running, Completed, Cancelled, Failed }
	public enum FileRestoreStatus { Prompt, Always, Never, Newer }
}

namespace Gardalia.Restore.Objects
{
	using Gardalia.Restore.Enumerations;

	/// <summary>
	/// A backed-up file, folder or computer as the restore browses it; Children holds what lies
	/// below it, or its versions.
	/// </summary>
	public class File
	{
		private readonly IUnicodePathTools _pathTools;

		public File(IUnicodePathTools pathTools)
		{
			_pathTools = pathTools;
			Children = new List<File>();
			Name = string.Empty;
			Path = string.Empty;
		}

		public string ID { get; set; }
		public string ParentID { get; set; }
		public string Name { get; set; }
		public string Path { get; set; }
		public short Type { get; set; }
		public long Size { get; set; }
		public long DataID { get; set; }
		public int VersionNumber { get; set; }
		public DateTime TimeStamp { get; set; }
		public byte[] RowVersion { get; set; }
		public bool Deleted { get; set; }
		public DateTime DeletedDate { get; set; }
		public bool Uploaded { get; set; }
		public bool IsDamaged { get; set; }
		public bool ShowDeleted { get; set; }
		public string SelectedFolderName { get; set; }
		public List<File> Children { get; set; }

		/// <summary>
		/// Where the item is written on this machine: the restore folder joined with its path.
		/// </summary>
		public string FullName
		{
			get { return _pathTools != null ? _pathTools.CombinePaths(SelectedFolderName ?? string.Empty, Path ?? Name) : System.IO.Path.Combine(SelectedFolderName ?? string.Empty, Path ?? Name); }
		}

		public object Clone()
		{
			File clone = (File)MemberwiseClone();
			clone.Children = new List<File>(Children);
			return clone;
		}
	}

	public class User
	{
		public long ID { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public class RestoreObject : IRestoreObject
	{
		public RestoreObject(File file, string path, IUnicodePathTools pathTools)
		{
			File = file;
			Path = path;
		}

		public File File { get; private set; }
		public string Path { get; private set; }
		public string ID { get { return File.ID; } }
	}

	public class FileDownloadChunkEventArgs : EventArgs
	{
		public File File { get; set; }
		public byte[] Data { get; set; }
		public long BytesLoaded { get; set; }
		public long TotalBytesLoaded { get; set; }
		public long TotalFileSize { get; set; }
	}

	public class FileDownloadCompleteEventArgs : EventArgs
	{
		public File File { get; set; }
		public string Message { get; set; }
		public bool IsError { get; set; }
		public long TotalFileSize { get; set; }
	}

	public class RestoreEntryReadEventArgs : EventArgs
	{
		public string ID { get; set; }
		public string ParentID { get; set; }
		public string Name { get; set; }
		public string Path { get; set; }
		public short Type { get; set; }
		public bool Uploaded { get; set; }
	}

	public class ScanCompleteEventArgs : EventArgs
	{
	}

	public interface IFileProgressCallback : IRestoreProgress
	{
		new bool IsAborting { get; set; }
	}

	public interface IFolderProgressCallback : IRestoreProgress
	{
		string TargetRestorePath { get; set; }
		string GardaliaFolderID { get; set; }
		new bool IsAborting { get; set; }
		void Begin();
		void End();
		void SetRangeComplete(int minimum, int maximum);
		void IncrementComplete(int val);
	}
}

namespace Gardalia.Restore.Utilities
{
	public class LogEntry
	{
		public string ID { get; set; }
		public string Path { get; set; }
		public string Status { get; set; }
		public long Size { get; set; }
		public string Message { get; set; }
		public DateTime Timestamp { get; set; }
	}

	/// <summary>
	/// The report of the running restore: one entry per file, with the counts the summary shows.
	/// </summary>
	public static class Reporter
	{
		private static readonly object _lock = new object();
		private static DateTime _started = DateTime.Now;

		public static ArrayList LogEntries { get; private set; }
		public static int FilesRestored { get; private set; }
		public static int FilesNotRestored { get; private set; }
		public static long TotalBytes { get; private set; }
		public static bool HasErrors { get; private set; }
		public static bool IsCancelled { get; set; }

		static Reporter()
		{
			Init();
		}

		public static void Init()
		{
			lock (_lock)
			{
				LogEntries = ArrayList.Synchronized(new ArrayList());
				FilesRestored = FilesNotRestored = 0;
				TotalBytes = 0;
				HasErrors = IsCancelled = false;
				_started = DateTime.Now;
			}
		}

		/// <summary>
		/// A positive size counts the file as restored; otherwise it counts as not restored.
		/// </summary>
		public static void AddLogEntry(string id, string path, string status, string message, long size = 0)
		{
			lock (_lock)
			{
				LogEntries.Add(new LogEntry { ID = id, Path = path, Status = status, Message = message, Size = size, Timestamp = DateTime.Now });
				if (size > 0)
				{
					FilesRestored++;
					TotalBytes += size;
				}
				else
				{
					FilesNotRestored++;
					HasErrors = true;
				}
			}
		}

		public static TimeSpan GetTimeSpan()
		{
			return DateTime.Now - _started;
		}
	}

	public class RestoreSetProxy : IRestoreSetProxy
	{
		private readonly RestoreSet _set;

		public RestoreSetProxy(RestoreSet set)
		{
			_set = set;
		}

		public IRestoreSet RestoreSet { get { return _set; } }
		public DateTime? ScheduledRestoreTime { get; set; }

		public void Commit() { }

		public void Commit(IFileProgress ProgressDlg) { }

		public bool CommitNoThrow() { return true; }

		public void CommitAsync(IFileProgress progressDlg, RestoreSetCommitCallback Callback)
		{
			if (Callback != null)
				Callback(Gardalia.Restore.Enumerations.RestoreResult.AllSucceeded);
		}
	}

	public class RestoreModel
	{
		public RestoreModel(IRestoreSetProxy proxy)
		{
			Proxy = proxy;
		}

		public IRestoreSetProxy Proxy { get; private set; }
	}
}

namespace RestoreUI.Localisation
{
	/// <summary>
	/// The restore's texts; without a resource table the key itself is shown.
	/// </summary>
	public static class LocalisationManager
	{
		public static System.Globalization.CultureInfo Culture { get; private set; }

		public static string GetString(string key)
		{
			return key;
		}

		public static void SetCulture(System.Globalization.CultureInfo culture)
		{
			Culture = culture;
		}
	}
}
