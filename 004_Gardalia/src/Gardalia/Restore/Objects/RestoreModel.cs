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
		public string Hash { get; set; }
		public int VersionNumber { get; set; }
		public DateTime TimeStamp { get; set; }
		public long RowVersion { get; set; }
		public bool Deleted { get; set; }
		public DateTime DeletedDate { get; set; }
		public bool Uploaded { get; set; }
		public bool IsDamaged { get; set; }
		public bool ShowDeleted { get; set; }
		public string SelectedFolderName { get; set; }
		public List<File> Children { get; set; }

		/// <summary>
		/// Where the item is written on this machine: the folder chosen for it (else its Path)
		/// joined with its name.
		/// </summary>
		public string FullName
		{
			get
			{
				string folder = string.IsNullOrEmpty(SelectedFolderName) ? Path ?? string.Empty : SelectedFolderName;
				return _pathTools != null ? _pathTools.CombinePaths(folder, Name ?? string.Empty) : System.IO.Path.Combine(folder, Name ?? string.Empty);
			}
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

	/// <summary>
	/// One entry of a restore set: the item and the local path it is restored to. A file that has
	/// no chosen folder yet is written to the folder of that path.
	/// </summary>
	public class RestoreObject : IRestoreObject
	{
		public RestoreObject(File file, string path, IUnicodePathTools pathTools)
		{
			// Throws ArgumentException / PathTooLongException for a path that cannot be used.
			string full = System.IO.Path.GetFullPath(path);
			if (string.IsNullOrEmpty(file.SelectedFolderName))
				file.SelectedFolderName = pathTools != null ? pathTools.GetDirectoryName(full) : System.IO.Path.GetDirectoryName(full);
			File = file;
			Path = path;
		}

		public File File { get; private set; }
		public string Path { get; private set; }
		public string ID { get { return File.ID; } }

		public override bool Equals(object obj)
		{
			RestoreObject other = obj as RestoreObject;
			return other != null && other.ID == ID && other.Path == Path;
		}

		public override int GetHashCode()
		{
			return (ID ?? string.Empty).GetHashCode() ^ (Path ?? string.Empty).GetHashCode();
		}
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
	/// An entry with the "restored" status counts as restored with its size; any other counts as
	/// not restored, a "not restored" one as an error. An entry without an ID is a note (the
	/// cancel of a folder restore) and counts as no file.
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

		public static void AddLogEntry(string id, string path, string status, string message, long size = 0)
		{
			lock (_lock)
			{
				LogEntries.Add(new LogEntry { ID = id, Path = path, Status = status, Message = message, Size = size, Timestamp = DateTime.Now });
				if (status == "Cancelled" || status == RestoreUI.Localisation.LocalisationManager.GetString("Common_RestoreCancelled"))
					IsCancelled = true;
				if (string.IsNullOrEmpty(id))
					return;
				if (status == RestoreUI.Localisation.LocalisationManager.GetString("Common_FileRestored"))
				{
					FilesRestored++;
					TotalBytes += size;
				}
				else
				{
					FilesNotRestored++;
					if (status == RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"))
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
	/// The restore's texts, in English (the only table shipped): any culture reads it, and a key
	/// without a text is shown as itself.
	/// </summary>
	public static class LocalisationManager
	{
		private static readonly Dictionary<string, string> _english = new Dictionary<string, string>
		{
			{ "Common_FileRestored", "Restored" },
			{ "Common_FileNotRestored", "Not restored" },
			{ "Common_FileNotRestored_InvalidFileName", "The file name is not valid here" },
			{ "Common_FileNotRestored_PathTooLong", "The path is too long" },
			{ "Common_RestoreCancelled", "Restore cancelled" },
			{ "FolderProgress_FileNameNA", "N/A" },
			{ "FolderProgress_CancelledByUser", "Cancelled by user" },
			{ "DownloadFailed_Aborted", "The download was cancelled" },
			{ "DownloadFailed_ConnectionError", "The server could not be reached" },
			{ "DownloadFailed_HashMismatch", "The downloaded data is damaged" },
			{ "DownloadFailed_SizeMismatch", "The download is incomplete" },
			{ "Common_Exception_NullReference", "An internal error occurred" },
			{ "Common_Exception_Socket", "The connection failed" },
			{ "Common_Exception_Handshake", "The secure connection could not be set up" },
			{ "Common_Exception_TransmissionFailed", "The transfer failed" },
			{ "Common_Exception_Gardalia", "The server reported an error" },
			{ "Common_Exception_Volume", "The folder is not available" },
		};

		public static System.Globalization.CultureInfo Culture { get; private set; }

		public static string GetString(string key)
		{
			string text;
			return _english.TryGetValue(key, out text) ? text : key;
		}

		public static void SetCulture(System.Globalization.CultureInfo culture)
		{
			Culture = culture;
		}
	}
}
