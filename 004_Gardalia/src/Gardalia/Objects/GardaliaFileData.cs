using System;
using System.Collections.Generic;

namespace Gardalia.Objects
{
	/// <summary>
	/// The client's metadata for one file or folder: the row of the Files table plus its change log
	/// and the paths worked out from its place in the tree.
	/// </summary>
	public class GardaliaFileData
	{
		private readonly List<Change> _changes = new List<Change>();

		public GardaliaFileData()
		{
			Id = string.Empty;
			ParentId = string.Empty;
			FileName = string.Empty;
			RowVersion = new byte[8];
			DownloadPref = DownloadPreference.None;
			ModifiedDate = DateTime.MinValue;
		}

		public GardaliaFileData(string path, string id) : this()
		{
			Id = id;
			Path = path;
			FileName = GetName(path);
		}

		public string Id { get; set; }
		public string ParentId { get; set; }
		public string FileName { get; set; }
		/// <summary>Path as the user sees it: the full local path of a backup item, the drive-relative path of a briefcase item.</summary>
		public string Path { get; set; }
		/// <summary>Where the item's data lies on this machine.</summary>
		public string FullDataPath { get; set; }
		public FileType Type { get; set; }
		public bool Deleted { get; set; }
		public bool Backup { get; set; }
		public long Size { get; set; }
		public string Hash { get; set; }
		public ulong Checksum { get; set; }
		public ulong FullChecksum { get; set; }
		public long DataId { get; set; }
		public byte[] RowVersion { get; set; }
		public bool Online { get; set; }
		public bool Downloading { get; set; }
		public bool Uploading { get; set; }
		public DownloadPreference DownloadPref { get; set; }
		public long ShareId { get; set; }
		public ShareType ShareType { get; set; }
		public bool Duplicate { get; set; }
		public bool Hidden { get; set; }
		public bool ReadOnly { get; set; }
		public bool Temporary { get; set; }
		public bool DontTransfer { get; set; }
		public DateTime ModifiedDate { get; set; }
		public DateTime CreationDate { get; set; }
		public DateTime LastAccessDate { get; set; }
		public int Encryption { get; set; }

		public bool IsFolder
		{
			get { return Type == FileType.Folder; }
			set { Type = value ? FileType.Folder : FileType.File; }
		}

		/// <summary>
		/// True once the server has given the item a row version.
		/// </summary>
		public bool IsSynced
		{
			get
			{
				if (RowVersion == null)
					return false;
				foreach (byte b in RowVersion)
					if (b != 0)
						return true;
				return false;
			}
		}

		public Change[] ChangeLog
		{
			get { lock (_changes) return _changes.ToArray(); }
		}

		public bool HasChanged
		{
			get { lock (_changes) return _changes.Count > 0; }
		}

		public bool HasStructureChanged
		{
			get
			{
				lock (_changes)
					return _changes.Exists(c => c.IsStructural || c.Type == ChangeType.Move || c.Type == ChangeType.Rename);
			}
		}

		public void LogChange(Change change)
		{
			lock (_changes)
				_changes.Add(change);
		}

		public bool ChangeLogContains(ChangeType type)
		{
			return FindFirstChangeType(type) != null;
		}

		public Change FindFirstChangeType(ChangeType type)
		{
			lock (_changes)
				return _changes.Find(c => c.Type == type);
		}

		public void RemoveFirstChangeType(ChangeType type)
		{
			lock (_changes)
			{
				int i = _changes.FindIndex(c => c.Type == type);
				if (i >= 0)
					_changes.RemoveAt(i);
			}
		}

		public void RemoveAllChangeTypes(ChangeType type)
		{
			lock (_changes)
				_changes.RemoveAll(c => c.Type == type);
		}

		/// <summary>
		/// Removes the first count changes of the type, the ones an upload has dealt with.
		/// </summary>
		public void RemoveChanges(ChangeType type, int count)
		{
			lock (_changes)
			{
				for (int i = 0; i < _changes.Count && count > 0; )
				{
					if (_changes[i].Type == type)
					{
						_changes.RemoveAt(i);
						count--;
					}
					else
						i++;
				}
			}
		}

		private bool _changeLogDirty;

		/// <summary>
		/// Marks that changes were flagged Processed; the next save drops them.
		/// </summary>
		public void MarkChangeLogDirty()
		{
			_changeLogDirty = true;
		}

		/// <summary>
		/// Drops the processed changes if the log was marked dirty.
		/// </summary>
		public void RemoveProcessedChanges()
		{
			lock (_changes)
			{
				if (_changeLogDirty)
					_changes.RemoveAll(c => c.Processed);
				_changeLogDirty = false;
			}
		}

		public void ClearChangeLog()
		{
			lock (_changes)
				_changes.Clear();
		}

		public static bool RowVersionsMatch(byte[] a, byte[] b)
		{
			if (a == null || b == null)
				return a == b;
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		public static GardaliaFileData CreateNewFileDataForPath(string path)
		{
			return new GardaliaFileData(path, Guid.NewGuid().ToString("N")) { FullDataPath = path };
		}

		private static string GetName(string path)
		{
			if (string.IsNullOrEmpty(path))
				return string.Empty;
			string trimmed = path.TrimEnd('/', '\\');
			int i = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf('\\'));
			return i < 0 ? trimmed : (trimmed.Length == 0 ? path : trimmed.Substring(i + 1));
		}

		/// <summary>
		/// The item's place in the tree: id, parent id and name.
		/// </summary>
		public void WriteMapEntry(System.IO.Stream stream)
		{
			var bw = new System.IO.BinaryWriter(stream);
			bw.Write(Id ?? string.Empty);
			bw.Write(ParentId ?? string.Empty);
			bw.Write(FileName ?? string.Empty);
			bw.Flush();
		}

		/// <summary>
		/// The item's state: type, flags, sizes, data and change log.
		/// </summary>
		public void WriteMetaData(System.IO.Stream stream)
		{
			var bw = new System.IO.BinaryWriter(stream);
			bw.Write((short)Type);
			bw.Write(Backup);
			bw.Write(Deleted);
			bw.Write(Size);
			bw.Write(Hash ?? string.Empty);
			bw.Write(DataId);
			bw.Write(Checksum);
			bw.Write(ModifiedDate.ToBinary());
			bw.Write((RowVersion ?? new byte[8]).Length);
			bw.Write(RowVersion ?? new byte[8]);
			Change[] changes = ChangeLog;
			bw.Write(changes.Length);
			foreach (Change c in changes)
			{
				byte[] b = c.Pack();
				bw.Write(b.Length);
				bw.Write(b);
			}
			bw.Flush();
		}

		public override string ToString()
		{
			return Path ?? FileName;
		}
	}
}
