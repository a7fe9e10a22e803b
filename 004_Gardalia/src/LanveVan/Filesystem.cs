using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace LanveVan
{
	/// <summary>
	/// The briefcase drive as the Mac file-system layer sees it: paths below the drive root map to
	/// metadata items, whose data lies in the cache folder. Changes are logged for the server.
	/// Results follow the Facade: 0 or a handle on success, a negative value on failure.
	/// </summary>
	public class Filesystem : IFilesystem
	{
		private readonly IUserSession _session;
		private readonly Dictionary<int, FileStream> _handles = new Dictionary<int, FileStream>();
		private int _nextHandle = 1;

		public Filesystem(IUserSession session)
		{
			_session = session;
		}

		public static string StaticNormalizeFilename(string filename)
		{
			if (string.IsNullOrEmpty(filename))
				return "/";
			string normalized = filename.Normalize(System.Text.NormalizationForm.FormC).Replace('\\', '/');
			return normalized.StartsWith("/") ? normalized : "/" + normalized;
		}

		private IMetaDataHandler Metadata
		{
			get { return _session.MetadataHandler; }
		}

		private GardaliaFileData Find(string path)
		{
			path = StaticNormalizeFilename(path);
			return path == "/" ? null : Metadata.GetFileDataByPath(path);
		}

		public string[] MacFUSE_GetContentsOfDirectory(string path)
		{
			path = StaticNormalizeFilename(path);
			GardaliaFileData folder = Find(path);
			// A folder that is not there has no listing (null), which is answered as not found.
			if (folder == null && path != "/")
				return null;
			GardaliaFileData[] children = folder != null
				? Metadata.GetChildItems(folder)
				: Metadata.GetChildItems(new GardaliaFileData { Id = Metadata.RootId });
			return children.Where(c => !c.Deleted).Select(c => c.FileName).ToArray();
		}

		public int MacFUSE_GetFileAttributes3(string path, out ulong creationUnixTimestamp, out ulong modificationUnixTimestamp, out long size, out int isDirectory, out int posixPermissions)
		{
			creationUnixTimestamp = modificationUnixTimestamp = 0;
			size = 0;
			isDirectory = 1;
			posixPermissions = Convert.ToInt32("755", 8);
			if (StaticNormalizeFilename(path) == "/")
				return 0;
			GardaliaFileData fd = Find(path);
			if (fd == null || fd.Deleted)
				return -2;
			isDirectory = fd.IsFolder ? 1 : 0;
			size = fd.IsFolder ? 0 : Metadata.GetFileSize(fd);
			creationUnixTimestamp = ToUnix(fd.CreationDate);
			modificationUnixTimestamp = ToUnix(fd.ModifiedDate);
			posixPermissions = Convert.ToInt32(fd.IsFolder ? "755" : (fd.ReadOnly ? "444" : "644"), 8);
			return 0;
		}

		public int MacFUSE_CreateFile(string path, uint desiredAccess, uint fileAttributes, uint shareMode)
		{
			path = StaticNormalizeFilename(path);
			if (Find(path) != null)
				return -17;
			bool folder = (fileAttributes & (uint)FileAttributes.Directory) != 0;
			var fd = new GardaliaFileData(path, Guid.NewGuid().ToString("N"))
			{
				Type = folder ? FileType.Folder : FileType.File,
				ModifiedDate = DateTime.Now,
				DownloadPref = folder ? DownloadPreference.None : DownloadPreference.Download
			};
			Stream s = Metadata.CreateItemOnDrive(fd, false, true);
			if (s != null)
				s.Dispose();
			return 0;
		}

		public int MacFUSE_OpenFile(string path, uint desiredAccess)
		{
			GardaliaFileData fd = Find(path);
			if (fd == null || fd.IsFolder)
				return -2;
			// An online file has no data in the cache until it is fetched.
			int fetched = fd.Online ? MacFUSE_WriteOnlineFile(0, path, fd.Id) : 0;
			if (fetched < 0)
				return fetched;
			bool write = (desiredAccess & 0x40000000) != 0;
			FileStream fs = (FileStream)Metadata.OpenFile(fd, write, write);
			lock (_handles)
			{
				int handle = _nextHandle++;
				_handles[handle] = fs;
				return handle;
			}
		}

		private FileStream Handle(string path, int handle)
		{
			lock (_handles)
			{
				FileStream fs;
				if (_handles.TryGetValue(handle, out fs))
					return fs;
			}
			int h = MacFUSE_OpenFile(path, 0x80000000);
			return h > 0 ? _handles[h] : null;
		}

		public int MacFUSE_ReadFile(string path, int handle, ref byte[] buffer, ulong size, ulong offset)
		{
			FileStream fs = Handle(path, handle);
			if (fs == null)
				return -2;
			fs.Seek((long)offset, SeekOrigin.Begin);
			return fs.Read(buffer, 0, (int)Math.Min(size, (ulong)buffer.Length));
		}

		public int MacFUSE_WriteFile(string path, int handle, byte[] buffer, ulong size, ulong offset)
		{
			GardaliaFileData fd = Find(path);
			if (fd == null)
				return -2;
			if (Metadata.IsPathReadonly(StaticNormalizeFilename(path)))
				return -13;
			using (Stream s = Metadata.OpenFile(fd, true, true))
			{
				s.Seek((long)offset, SeekOrigin.Begin);
				s.Write(buffer, 0, (int)size);
			}
			fd.ModifiedDate = DateTime.Now;
			// New contents need a new hash before they are uploaded.
			fd.Hash = null;
			fd.Size = Metadata.GetFileSize(fd, true);
			if (!fd.ChangeLogContains(ChangeType.Contents))
				Metadata.LogChange(fd, ChangeType.Contents);
			else
				Metadata.SaveFileData(fd);
			return (int)size;
		}

		/// <summary>
		/// Fetches an online file into the cache as the open-file operation does (next in the
		/// download queue, from a peer or the server) and waits until it is live: 0, or -5.
		/// </summary>
		public int MacFUSE_WriteOnlineFile(int handle, string path, string identifier)
		{
			bool offline, failed = false, decided = false;
			IDataTransferObject download = new MacClient.MacWrappers.BriefcaseFileHelpers().OnOpenOnlineFile(StaticNormalizeFilename(path), FileOpenOptions.OpenLocal, false, _session, out offline);
			// The first end decides (the queue fails every transfer again when its pass ends; a
			// transfer handed on to a peer goes on there).
			if (download != null)
				download.TransferFinished += (sender, didcomplete, reason) =>
				{
					if (!decided)
						failed = !didcomplete && reason != TransferFailedReason.TransferQueued;
					decided = true;
				};
			Func<bool> live = () => !Metadata.LoadFileData(identifier).Online;
			return live() || download != null && SpinWait.SpinUntil(() => failed || live(), FilesystemBase.FS_TIMEOUT) && !failed ? 0 : -5;
		}

		public void MacFUSE_CloseFile(string path, int handle)
		{
			lock (_handles)
			{
				FileStream fs;
				if (_handles.TryGetValue(handle, out fs))
				{
					fs.Dispose();
					_handles.Remove(handle);
				}
			}
		}

		public int MacFUSE_SetFileAttributes2(string path, int handle, ulong creationUnixTimestamp, ulong lastModificationUnixTimestamp, long fileSize)
		{
			GardaliaFileData fd = Find(path);
			if (fd == null)
				return -2;
			if (fd.Type == FileType.File && fileSize >= 0 && fileSize != Metadata.GetFileSize(fd))
			{
				using (Stream s = Metadata.OpenFile(fd, true, true))
					s.SetLength(fileSize);
				fd.Size = fileSize;
				fd.Hash = null;
				Metadata.LogChange(fd, ChangeType.Contents);
			}
			Metadata.SetFileAttributes(fd, null, null, null,
				creationUnixTimestamp > 0 ? FromUnix(creationUnixTimestamp) : (DateTime?)null,
				null,
				lastModificationUnixTimestamp > 0 ? FromUnix(lastModificationUnixTimestamp) : (DateTime?)null);
			return 0;
		}

		public int MacFUSE_RenameOrMoveFile(string source, string destination)
		{
			GardaliaFileData fd = Find(source);
			if (fd == null)
				return -2;
			destination = StaticNormalizeFilename(destination);
			int i = destination.LastIndexOf('/');
			GardaliaFileData parent = i <= 0 ? new GardaliaFileData { Id = Metadata.RootId } : Find(destination.Substring(0, i));
			if (parent == null)
				return -2;
			Metadata.MoveFileItem(fd, parent, destination.Substring(i + 1));
			return 0;
		}

		public int MacFUSE_DeleteFile(string path)
		{
			GardaliaFileData fd = Find(path);
			if (fd == null)
				return -2;
			Metadata.DeleteFilesystemItem(fd);
			Metadata.DeleteFileMetaData(fd.Id, false, true);
			Metadata.LogChange(fd, ChangeType.Delete);
			return 0;
		}

		private static ulong ToUnix(DateTime date)
		{
			return date <= DateTime.UnixEpoch ? 0 : (ulong)(date.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
		}

		private static DateTime FromUnix(ulong seconds)
		{
			return DateTime.UnixEpoch.AddSeconds(seconds).ToLocalTime();
		}

		#region IFilesystem

		public string DriveLetter
		{
			get { return _session.Config.DriveLetter ?? string.Empty; }
		}

		public bool CanStart
		{
			get { return true; }
		}

		public bool Running { get; private set; }

		public event Action<bool> OnComplete;

		public void Start()
		{
			Running = true;
		}

		public void Stop()
		{
			lock (_handles)
			{
				foreach (FileStream fs in _handles.Values)
					fs.Dispose();
				_handles.Clear();
			}
			Running = false;
			if (OnComplete != null)
				OnComplete(true);
		}

		public void WaitForUnmount()
		{
		}

		public void NotifyFileChanged(string path)
		{
			Gardalia.Mac.Facade.FileSystemChangedNotification(path);
		}

		public void NotifyFileAdded(string path)
		{
			Gardalia.Mac.Facade.FileSystemChangedNotification(path);
		}

		public void NotifyFileRemoved(string path)
		{
			Gardalia.Mac.Facade.FileSystemChangedNotification(path);
		}

		public void NotifyFileMoved(string oldname, string newname)
		{
			Gardalia.Mac.Facade.FileSystemChangedNotification(newname);
		}

		public void ReleaseUnusedFiles()
		{
		}

		public void UpdateDriveLetter()
		{
		}

		public string NormalizeFilename(string filename)
		{
			return StaticNormalizeFilename(filename);
		}

		public void Dispose()
		{
			Stop();
		}

		#endregion
	}
}
