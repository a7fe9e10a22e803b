using System;
using System.Collections.Generic;
using System.IO;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Factory.Windows.Metadata.SQLite
{
	/// <summary>
	/// Walks a backup folder against its metadata: new items get metadata and a create (files also
	/// a contents change), changed files a contents change, items gone or newly excluded are
	/// marked deleted.
	/// </summary>
	public class BackupFolderScanner : FolderScanBase
	{
		private readonly SQLiteMetaHandler _metadata;

		public BackupFolderScanner(ScanContext context, IUserSession session, bool recurseSubFolders, SQLiteMetaHandler metadata)
			: base(context, session, recurseSubFolders)
		{
			_metadata = metadata;
		}

		public override int SyncScanImpl(string path, GardaliaFileData parent, bool recurseSubFolders)
		{
			return ScanImpl(path, parent, null, false, recurseSubFolders);
		}

		protected override int ScanImpl(string path, GardaliaFileData parent, Dictionary<string, string> metaEntities, bool createAlways, bool recurseSubFolders)
		{
			int count = 0;
			var known = new Dictionary<string, GardaliaFileData>(StringComparer.Ordinal);
			foreach (GardaliaFileData child in _metadata.GetChildItems(parent))
				known[child.FileName] = child;

			foreach (DirectoryEntry entry in _userSession.SystemTools.GetDirectoryIterator(path, "*.*"))
			{
				if (_context.PathLock != null && _context.PathLock.IsInterrupted)
					return count;
				GardaliaFileData data;
				known.TryGetValue(entry.Name, out data);
				known.Remove(entry.Name);

				if (_metadata.BackupExclusionCheck(entry.FullName, entry.IsDirectory, entry.IsTemporary, true))
				{
					if (data != null && !data.Deleted)
						_metadata.DeleteBackupItem(data);
					continue;
				}

				FileType type = entry.IsDirectory ? FileType.Folder : FileType.File;
				if (data != null && data.Type != type)
				{
					_metadata.DeleteBackupItem(data);
					data = null;
				}

				if (data == null)
				{
					data = new GardaliaFileData(entry.FullName, Guid.NewGuid().ToString("N"))
					{
						ParentId = parent.Id,
						FileName = entry.Name,
						Type = type,
						Backup = true,
						Hidden = entry.IsHidden,
						Size = entry.IsDirectory ? 0 : entry.Length,
						ModifiedDate = entry.LastWriteTime,
						CreationDate = entry.CreationTime
					};
					data = _metadata.CreateNewFileMetadata(data);
					_metadata.LogChange(data, ChangeType.Create);
					if (type == FileType.File)
						_metadata.LogChange(data, ChangeType.Contents);
					count++;
				}
				else if (type == FileType.File && (data.Size != entry.Length || data.ModifiedDate != entry.LastWriteTime))
				{
					data.Size = entry.Length;
					data.ModifiedDate = entry.LastWriteTime;
					data.Hash = null;
					// Each change gets its own entry: an upload already running removes only the
					// changes it counted when it started.
					_metadata.LogChange(data, ChangeType.Contents);
					count++;
				}
				else if (RebuildQueues)
				{
					foreach (Change change in data.ChangeLog)
						_userSession.SynchronisationHandler.AddEntryToStack(data, change.Type);
				}

				if (type == FileType.Folder && recurseSubFolders)
					count += Scan(entry.FullName, data, metaEntities, createAlways, recurseSubFolders);
			}

			foreach (GardaliaFileData gone in known.Values)
			{
				_metadata.DeleteBackupItem(gone);
				count++;
			}
			return count;
		}
	}
}
