using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.UserSession;

namespace Gardalia.Factory.Windows.Metadata.SQLite
{
	/// <summary>
	/// The metadata of one user's drive and backup, kept in SQLite at
	/// CacheFolder/LDFolderName/CacheName/$LDMAP$/data.dat with the schema SQLiteDBUpdater
	/// migrates to (version 7), plus the change logs and the backup set's paths.
	/// Loaded items stay cached, so every caller shares one object per id.
	/// </summary>
	public class SQLiteMetaHandler : IMetaDataHandler
	{
		public const int DBVersion = 7;
		private const string EMPTYID = "00000000000000000000000000000000";
		private const string COLUMNS = "Id, ParentId, FileName, Duplicate, RowVersion, Type, Downloading, Online, Readonly, Hidden, Temporary, Uploading, Deleted, DontTransfer, Backup, DownloadPref, ShareId, ShareType, Size, Hash, DataId, Checksum, ModifiedDate, CreationDate, LastAccessDate, FullChecksum, Encrypted";

		private readonly IUserSession _session;
		private readonly object _dblock = new object();
		private readonly Dictionary<string, GardaliaFileData> _cache = new Dictionary<string, GardaliaFileData>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, TeamFolderPermissions> _teamFolders = new Dictionary<string, TeamFolderPermissions>(StringComparer.OrdinalIgnoreCase);
		private readonly object _section = new object();
		private SQLiteConnection _conn;
		private string _basePath;
		private string _rootId = EMPTYID;
		private BackupExclusion[] _serverExclusions = new BackupExclusion[0];
		private List<LocalBackupExclusions> _excludedExtensions = new List<LocalBackupExclusions>();
		private BackupSet _backupSet = new BackupSet();
		private readonly SkippedFileManager _skipped = new SkippedFileManager();
		private readonly List<PartialUploadRule> _partialRules = new List<PartialUploadRule>();
		private Thread _rebuildThread;
		private volatile bool _abortRebuild;
		private readonly object _rebuildLock = new object();

		public SQLiteMetaHandler(IUserSession session)
		{
			_session = session;
		}

		#region Properties

		public string LogName
		{
			get { return "SQLiteMetaHandler"; }
		}

		public bool Running { get; private set; }

		public event Action<bool> OnComplete;

		public BackupExclusion[] ServerExclusions
		{
			get { return _serverExclusions; }
		}

		public List<LocalBackupExclusions> ExcludedExtensions
		{
			get { return _excludedExtensions; }
		}

		public string RootId
		{
			get { return _rootId; }
		}

		public string ExclusionExtension
		{
			get { return ".ldexclude"; }
		}

		public string BasePath
		{
			get { return _basePath; }
		}

		public bool MapPathCreated { get; set; }

		public IBackupSet BackupSet
		{
			get { return _backupSet; }
		}

		public ISkippedFileManager SkippedFileManager
		{
			get { return _skipped; }
		}

		public string DatabasePath
		{
			get { return Path.Combine(Path.Combine(_basePath, "$LDMAP$"), "data.dat"); }
		}

		/// <summary>
		/// Parent id of the backup root folders: the client's identity.
		/// </summary>
		private string BackupRootId
		{
			get { return NormaliseId(_session.Config.ClientIdent); }
		}

		#endregion

		#region Start / stop and the database

		public void Start()
		{
			IConfiguration config = _session.Config;
			_basePath = Path.Combine(Path.Combine(config.CacheFolder, config.LDFolderName), config.CacheName);
			Directory.CreateDirectory(Path.Combine(_basePath, "$LDMAP$"));
			MapPathCreated = true;
			bool isNew = !System.IO.File.Exists(DatabasePath);
			if (isNew)
				CreateDatabase();
			else if (ReadVersion() < DBVersion)
			{
				var updater = new SQLiteDBUpdater(config, _session.Logger, _session.Factory.GetLocalisationManager());
				updater.Start();
				if (!updater.Success)
					throw new InvalidOperationException("The metadata database could not be updated");
			}
			_conn = new SQLiteConnection("Data Source=" + DatabasePath + ";synchronous=Normal;Journal_Mode=TRUNCATE;temp_store=MEMORY");
			_conn.Open();
			EnsureOwnTables();
			string rootid = RetrieveSettingValue("rootid");
			if (!string.IsNullOrEmpty(rootid))
				_rootId = rootid;
			LoadLocalExclusions();
			LoadBackupMetadata();
			Running = true;
		}

		public void Stop()
		{
			AbortRebuildThread();
			lock (_dblock)
			{
				if (_conn != null)
				{
					_conn.Close();
					_conn.Dispose();
					_conn = null;
				}
				_cache.Clear();
			}
			Running = false;
			if (OnComplete != null)
				OnComplete(true);
		}

		private short ReadVersion()
		{
			using (var conn = new SQLiteConnection("Data Source=" + DatabasePath))
			{
				conn.Open();
				using (var cmd = new SQLiteCommand("SELECT VersionNumber FROM Version", conn))
					return Convert.ToInt16(cmd.ExecuteScalar());
			}
		}

		private void CreateDatabase()
		{
			using (var conn = new SQLiteConnection("Data Source=" + DatabasePath))
			{
				conn.Open();
				using (var tx = conn.BeginTransaction())
				{
					string[] sql = {
						"CREATE TABLE Files(Id guid primary key not null, ParentId guid not null, FileName nvarchar(255) not null collate nocase, Duplicate bit not null, RowVersion binary(8) not null, Type smallint not null, Downloading bit not null, Online bit not null, Readonly bit not null, Hidden bit not null, Temporary bit not null, Uploading bit not null, Deleted bigint not null, DontTransfer bit not null, Backup bit not null, DownloadPref smallint not null, ShareId bigint not null, ShareType smallint not null, Size bigint not null, Hash char(64) null, DataId bigint not null, Checksum bigint not null, ModifiedDate bigint not null, CreationDate bigint not null, LastAccessDate bigint not null, FullChecksum bigint not null default(0), Encrypted int not null default(0), CONSTRAINT Files_Unique_Constraint UNIQUE (ParentId, FileName, Deleted))",
						"CREATE INDEX IX_FILES_LIST ON Files(ParentID, Deleted, Type DESC, FileName ASC)",
						"CREATE TABLE Settings(Name nvarchar(1000), Value nvarchar(1000))",
						"INSERT INTO Settings VALUES('rootid','" + EMPTYID + "')",
						"CREATE TABLE TeamFolderMappings(FileId guid not null, Permission smallint not null)",
						"CREATE TABLE LocalBackupExclusions(extension varchar(50) not null collate nocase, description varchar(1024), issystem bit not null, localisationkey varchar(255))",
						"CREATE TABLE Version(VersionNumber smallint not null)",
						"INSERT INTO Version VALUES(" + DBVersion + ")"
					};
					foreach (string s in sql)
						using (var cmd = new SQLiteCommand(s, conn, tx))
							cmd.ExecuteNonQuery();
					tx.Commit();
				}
			}
		}

		/// <summary>
		/// Tables this handler adds beside the migrated schema: each item's pending change log,
		/// and the paths included and excluded under each backup root.
		/// </summary>
		private void EnsureOwnTables()
		{
			Execute("CREATE TABLE IF NOT EXISTS ChangeLogs(FileId guid primary key not null, Log blob not null)");
			Execute("CREATE TABLE IF NOT EXISTS BackupPaths(RootPath nvarchar(1000) not null, Path nvarchar(1000) not null, Include bit not null)");
		}

		private SQLiteCommand Command(string sql, params object[] args)
		{
			var cmd = new SQLiteCommand(sql, _conn);
			for (int i = 0; i < args.Length; i++)
				cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
			return cmd;
		}

		private int Execute(string sql, params object[] args)
		{
			lock (_dblock)
				using (var cmd = Command(sql, args))
					return cmd.ExecuteNonQuery();
		}

		private object Scalar(string sql, params object[] args)
		{
			lock (_dblock)
				using (var cmd = Command(sql, args))
					return cmd.ExecuteScalar();
		}

		private List<object[]> Query(string sql, params object[] args)
		{
			var rows = new List<object[]>();
			lock (_dblock)
			{
				// Stopped (a late rebuild of the change stack): nothing to read.
				if (_conn == null)
					return rows;
				using (var cmd = Command(sql, args))
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row);
					}
				}
			}
			return rows;
		}

		private static string NormaliseId(string id)
		{
			Guid g;
			if (!string.IsNullOrEmpty(id) && Guid.TryParse(id, out g))
				return g.ToString("N");
			return id ?? string.Empty;
		}

		private static Guid ToGuid(string id)
		{
			Guid g;
			return Guid.TryParse(id, out g) ? g : Guid.Empty;
		}

		private static string IdOf(object value)
		{
			if (value is Guid)
				return ((Guid)value).ToString("N");
			if (value is byte[])
				return new Guid((byte[])value).ToString("N");
			return NormaliseId(Convert.ToString(value));
		}

		#endregion

		#region Rows

		private GardaliaFileData FromRow(object[] r)
		{
			var fd = new GardaliaFileData
			{
				Id = IdOf(r[0]),
				ParentId = IdOf(r[1]),
				FileName = Convert.ToString(r[2]),
				Duplicate = Convert.ToBoolean(r[3]),
				RowVersion = r[4] as byte[] ?? new byte[8],
				Type = (FileType)Convert.ToInt16(r[5]),
				Downloading = Convert.ToBoolean(r[6]),
				Online = Convert.ToBoolean(r[7]),
				ReadOnly = Convert.ToBoolean(r[8]),
				Hidden = Convert.ToBoolean(r[9]),
				Temporary = Convert.ToBoolean(r[10]),
				Uploading = Convert.ToBoolean(r[11]),
				Deleted = Convert.ToInt64(r[12]) != 0,
				DontTransfer = Convert.ToBoolean(r[13]),
				Backup = Convert.ToBoolean(r[14]),
				DownloadPref = (DownloadPreference)Convert.ToInt16(r[15]),
				ShareId = Convert.ToInt64(r[16]),
				ShareType = (ShareType)Convert.ToInt16(r[17]),
				Size = Convert.ToInt64(r[18]),
				Hash = r[19] == DBNull.Value ? null : Convert.ToString(r[19]),
				DataId = Convert.ToInt64(r[20]),
				Checksum = unchecked((ulong)Convert.ToInt64(r[21])),
				ModifiedDate = DateTime.FromBinary(Convert.ToInt64(r[22])),
				CreationDate = DateTime.FromBinary(Convert.ToInt64(r[23])),
				LastAccessDate = DateTime.FromBinary(Convert.ToInt64(r[24])),
				FullChecksum = unchecked((ulong)Convert.ToInt64(r[25])),
				Encryption = Convert.ToInt32(r[26])
			};
			foreach (object[] log in Query("SELECT Log FROM ChangeLogs WHERE FileId = @p0", ToGuid(fd.Id)))
			{
				using (var br = new BinaryReader(new MemoryStream((byte[])log[0])))
				{
					while (br.BaseStream.Position < br.BaseStream.Length)
					{
						var change = new Change(ChangeType.Create);
						change.Unpack(br.ReadBytes(br.ReadInt32()));
						fd.LogChange(change);
					}
				}
			}
			return fd;
		}

		private void WriteRow(GardaliaFileData fd, long deleted)
		{
			Execute("INSERT OR REPLACE INTO Files (" + COLUMNS + ") VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17,@p18,@p19,@p20,@p21,@p22,@p23,@p24,@p25,@p26)",
				ToGuid(fd.Id), ToGuid(fd.ParentId), fd.FileName, fd.Duplicate, fd.RowVersion ?? new byte[8], (short)fd.Type,
				fd.Downloading, fd.Online, fd.ReadOnly, fd.Hidden, fd.Temporary, fd.Uploading, deleted, fd.DontTransfer,
				fd.Backup, (short)fd.DownloadPref, fd.ShareId, (short)fd.ShareType, fd.Size, fd.Hash, fd.DataId,
				unchecked((long)fd.Checksum), fd.ModifiedDate.ToBinary(), fd.CreationDate.ToBinary(), fd.LastAccessDate.ToBinary(),
				unchecked((long)fd.FullChecksum), fd.Encryption);
			Change[] changes = fd.ChangeLog;
			if (changes.Length == 0)
			{
				Execute("DELETE FROM ChangeLogs WHERE FileId = @p0", ToGuid(fd.Id));
				return;
			}
			using (var ms = new MemoryStream())
			{
				using (var bw = new BinaryWriter(ms))
				{
					foreach (Change c in changes)
					{
						byte[] b = c.Pack();
						bw.Write(b.Length);
						bw.Write(b);
					}
				}
				Execute("INSERT OR REPLACE INTO ChangeLogs (FileId, Log) VALUES (@p0, @p1)", ToGuid(fd.Id), ms.ToArray());
			}
		}

		private long DeletedValue(GardaliaFileData fd)
		{
			if (!fd.Deleted)
				return 0;
			object current = Scalar("SELECT Deleted FROM Files WHERE Id = @p0", ToGuid(fd.Id));
			long value = current == null || current == DBNull.Value ? 0 : Convert.ToInt64(current);
			return value != 0 ? value : DateTime.UtcNow.Ticks;
		}

		/// <summary>
		/// Rows of every item; onlyLive leaves out deleted ones.
		/// </summary>
		public IEnumerable<object[]> LoadAllEntriesFromDB(bool onlyLive)
		{
			return Query("SELECT " + COLUMNS + " FROM Files" + (onlyLive ? " WHERE Deleted = 0" : string.Empty));
		}

		public IEnumerable<object[]> LoadAllBackupRoots()
		{
			return Query("SELECT " + COLUMNS + " FROM Files WHERE ParentId = @p0 AND Deleted = 0 AND Backup = 1", ToGuid(BackupRootId));
		}

		public string LoadIdByParentIdAndName(string parentid, string name, bool includeDeleted)
		{
			object id = Scalar("SELECT Id FROM Files WHERE ParentId = @p0 AND FileName = @p1" + (includeDeleted ? string.Empty : " AND Deleted = 0"), ToGuid(parentid), name);
			return id == null ? null : IdOf(id);
		}

		#endregion

		#region Load and save

		public GardaliaFileData LoadFileData(string id)
		{
			if (string.IsNullOrEmpty(id))
				return null;
			id = NormaliseId(id);
			// The briefcase root has no row: it stands for the drive itself.
			if (StringComparer.OrdinalIgnoreCase.Equals(id, _rootId))
				return new GardaliaFileData { Id = _rootId, Type = FileType.Folder, FileName = string.Empty, Path = Sep.ToString(), FullDataPath = _basePath };
			lock (_cache)
			{
				GardaliaFileData fd;
				if (_cache.TryGetValue(id, out fd))
					return fd;
				List<object[]> rows = Query("SELECT " + COLUMNS + " FROM Files WHERE Id = @p0", ToGuid(id));
				if (rows.Count == 0)
					return null;
				fd = FromRow(rows[0]);
				PopulatePaths(fd);
				_cache[id] = fd;
				return fd;
			}
		}

		public GardaliaFileData LoadFromDisk(string id)
		{
			return LoadFileData(id);
		}

		public void SaveFileData(GardaliaFileData fileData)
		{
			if (fileData == null)
				return;
			fileData.RemoveProcessedChanges();
			lock (_cache)
			{
				WriteRow(fileData, DeletedValue(fileData));
				_cache[fileData.Id] = fileData;
			}
		}

		public void SaveFileDataReal(GardaliaFileData fileData)
		{
			SaveFileData(fileData);
		}

		public List<string> GetIDList()
		{
			return Query("SELECT Id FROM Files WHERE Deleted = 0").Select(r => IdOf(r[0])).ToList();
		}

		public GardaliaFileData[] GetFilesByDataid(long dataid)
		{
			return Query("SELECT Id FROM Files WHERE DataId = @p0 AND Deleted = 0", dataid).Select(r => LoadFileData(IdOf(r[0]))).ToArray();
		}

		public GardaliaFileData[] GetChildItems(GardaliaFileData fileData)
		{
			return Query("SELECT Id FROM Files WHERE ParentId = @p0 AND Deleted = 0", ToGuid(fileData.Id)).Select(r => LoadFileData(IdOf(r[0]))).Where(f => f != null).ToArray();
		}

		public bool HasChildren(GardaliaFileData fileData)
		{
			return Convert.ToInt64(Scalar("SELECT COUNT(*) FROM Files WHERE ParentId = @p0 AND Deleted = 0", ToGuid(fileData.Id))) > 0;
		}

		public bool HaveChildrenChanged(GardaliaFileData fileData)
		{
			return GetChildItems(fileData).Any(c => c.HasChanged);
		}

		public bool FileExistsUnderParentId(string parentid, string name)
		{
			return LoadIdByParentIdAndName(parentid, name, false) != null;
		}

		public GardaliaFileData GetMetadataByParentIdAndName(string parentid, string name)
		{
			return LoadFileData(LoadIdByParentIdAndName(parentid, name, false));
		}

		#endregion

		#region Paths

		private static char Sep
		{
			get { return Path.DirectorySeparatorChar; }
		}

		/// <summary>
		/// A backup item's path is its root folder's full path with the names below it; a
		/// briefcase item's is its place under the drive root, and its data lies under BasePath.
		/// </summary>
		public void PopulatePaths(GardaliaFileData fileData)
		{
			var names = new List<string> { fileData.FileName };
			string parent = fileData.ParentId;
			int guard = 0;
			while (!string.IsNullOrEmpty(parent) && parent != BackupRootId && parent != _rootId && guard++ < 1000)
			{
				List<object[]> rows = Query("SELECT ParentId, FileName FROM Files WHERE Id = @p0", ToGuid(parent));
				if (rows.Count == 0)
					break;
				names.Insert(0, Convert.ToString(rows[0][1]));
				parent = IdOf(rows[0][0]);
			}
			if (fileData.Backup)
			{
				fileData.Path = string.Join(Sep.ToString(), names);
				fileData.FullDataPath = fileData.Path;
			}
			else
			{
				fileData.Path = Sep + string.Join(Sep.ToString(), names);
				fileData.FullDataPath = _basePath + fileData.Path;
			}
		}

		private string FindBackupRootPath(string path)
		{
			IBackupRoot root = _backupSet.FindBackupRootForPath(path);
			return root != null ? root.Path : null;
		}

		public string GetFileIdFromPath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return null;
			path = path.TrimEnd('/', '\\');
			string rootPath = FindBackupRootPath(path);
			string id;
			string rest;
			if (rootPath != null)
			{
				id = LoadIdByParentIdAndName(BackupRootId, rootPath, false);
				rest = path.Substring(rootPath.Length);
			}
			else
			{
				id = _rootId;
				rest = path.StartsWith(_basePath ?? "\0") ? path.Substring(_basePath.Length) : path;
			}
			foreach (string name in rest.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (id == null)
					return null;
				id = LoadIdByParentIdAndName(id, name, false);
			}
			return id;
		}

		public GardaliaFileData GetFileDataByPath(string path)
		{
			return LoadFileData(GetFileIdFromPath(path));
		}

		public GardaliaFileData GetBackupRootFromPath(string path)
		{
			string rootPath = FindBackupRootPath(path);
			return rootPath == null ? null : LoadFileData(LoadIdByParentIdAndName(BackupRootId, rootPath, false));
		}

		public string GetBackupRootId(string path)
		{
			GardaliaFileData root = GetBackupRootFromPath(path);
			return root != null ? root.Id : null;
		}

		public string GetParentId(string path)
		{
			path = path.TrimEnd('/', '\\');
			if (FindBackupRootPath(path) == path)
				return BackupRootId;
			int i = path.LastIndexOfAny(new[] { '/', '\\' });
			if (i <= 0)
				return _rootId;
			return GetFileIdFromPath(path.Substring(0, i));
		}

		public string GetParentIdFromFullPath(string path)
		{
			return GetParentId(path);
		}

		public string GetRelativePath(string path)
		{
			if (_basePath != null && path.StartsWith(_basePath, StringComparison.OrdinalIgnoreCase))
				return path.Substring(_basePath.Length);
			return path;
		}

		public string GetUserPath(string path)
		{
			return GetRelativePath(path);
		}

		public string RemoveMetaExtension(string metaPath)
		{
			return metaPath.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) ? metaPath.Substring(0, metaPath.Length - 5) : metaPath;
		}

		public bool CheckPathLength(string relativePath, bool isFolder)
		{
			return relativePath != null && relativePath.Length < (isFolder ? 4000 : 4096);
		}

		public string CreatePathToObject(string path)
		{
			string dir = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			return dir;
		}

		#endregion

		#region Create, delete, move

		public GardaliaFileData CreateNewFileMetadata(string relPath, FileType type)
		{
			var fd = new GardaliaFileData(relPath, Guid.NewGuid().ToString("N")) { Type = type };
			return CreateNewFileMetadata(fd);
		}

		public GardaliaFileData CreateNewFileMetadata(GardaliaFileData fileData)
		{
			if (string.IsNullOrEmpty(fileData.Id))
				fileData.Id = Guid.NewGuid().ToString("N");
			fileData.Id = NormaliseId(fileData.Id);
			if (string.IsNullOrEmpty(fileData.ParentId))
				fileData.ParentId = GetParentId(fileData.Path ?? fileData.FileName);
			fileData.ParentId = NormaliseId(fileData.ParentId);
			if (fileData.CreationDate == DateTime.MinValue)
				fileData.CreationDate = DateTime.Now;
			SaveFileData(fileData);
			PopulatePaths(fileData);
			return fileData;
		}

		public void CreateDataItem(string id, string path, FileType type)
		{
			if (type == FileType.Folder)
				Directory.CreateDirectory(path);
			else
			{
				CreatePathToObject(path);
				if (!System.IO.File.Exists(path))
					System.IO.File.Create(path).Dispose();
			}
		}

		public void CreateNewFilesystemObject(Objects.File file, bool downloading)
		{
			var fd = new GardaliaFileData
			{
				Id = NormaliseId(file.Id),
				ParentId = NormaliseId(file.ParentId),
				FileName = file.Name,
				Type = file.Type,
				Backup = file.Backup,
				DataId = file.DataId,
				Size = file.Size,
				Hash = file.Hash,
				RowVersion = (byte[])file.RowVersion.Clone(),
				Hidden = file.Hidden,
				ReadOnly = file.ReadOnly,
				ShareId = file.ShareId,
				ShareType = file.ShareType,
				CreationDate = file.CreationTime,
				ModifiedDate = file.UpdateTime,
				Downloading = downloading,
				Online = file.Type == FileType.File,
				DownloadPref = file.Type == FileType.File ? DownloadPreference.Download : DownloadPreference.None
			};
			SaveFileData(fd);
			PopulatePaths(fd);
			if (fd.Type == FileType.Folder && !fd.Backup)
				Directory.CreateDirectory(fd.FullDataPath);
		}

		public Stream CreateItemOnDrive(GardaliaFileData fileData, bool isTemporary, bool addCreateObject)
		{
			fileData.Temporary = isTemporary;
			fileData = CreateNewFileMetadata(fileData);
			if (addCreateObject)
				LogChange(fileData, ChangeType.Create);
			if (fileData.Type == FileType.Folder)
			{
				Directory.CreateDirectory(fileData.FullDataPath);
				return null;
			}
			return OpenFile(fileData, true, true);
		}

		public void DeleteFileMetaData(string id, bool deleteitem, bool notify)
		{
			GardaliaFileData fd = LoadFileData(id);
			if (fd == null)
				return;
			foreach (GardaliaFileData child in GetChildItems(fd))
				DeleteFileMetaData(child.Id, deleteitem, false);
			if (deleteitem)
			{
				DeleteFilesystemItem(fd);
				Execute("DELETE FROM Files WHERE Id = @p0", ToGuid(fd.Id));
				Execute("DELETE FROM ChangeLogs WHERE FileId = @p0", ToGuid(fd.Id));
				lock (_cache)
					_cache.Remove(fd.Id);
			}
			else
			{
				fd.Deleted = true;
				SaveFileData(fd);
			}
			if (notify && _session.FileSystem != null && !fd.Backup)
				_session.FileSystem.NotifyFileRemoved(fd.Path);
		}

		public void DeleteFileMetaData(string id, bool deleteitem)
		{
			DeleteFileMetaData(id, deleteitem, false);
		}

		public void MoveFileItem(GardaliaFileData fileData, GardaliaFileData newParent, string newName)
		{
			string oldName = fileData.FileName;
			string oldParent = fileData.ParentId;
			string oldPath = fileData.FullDataPath;
			fileData.ParentId = newParent != null ? newParent.Id : fileData.ParentId;
			fileData.FileName = newName;
			LogChange(fileData, oldParent != fileData.ParentId ? ChangeType.Move : ChangeType.Rename, oldName, oldParent);
			PopulatePaths(fileData);
			if (!fileData.Backup)
				MovePhysicalItem(oldPath, fileData.FullDataPath);
		}

		public void MoveMultipleFiles(GardaliaFileData[] files, GardaliaFileData[] newParents, string[] newNames)
		{
			for (int i = 0; i < files.Length; i++)
				MoveFileItem(files[i], newParents[i], newNames[i]);
		}

		public void MovePhysicalItem(string oldPath, string newPath)
		{
			if (Directory.Exists(oldPath))
				Directory.Move(oldPath, newPath);
			else if (System.IO.File.Exists(oldPath))
				System.IO.File.Move(oldPath, newPath);
		}

		public void MoveFilesystemItem(GardaliaFileData fileData, string NewName)
		{
			string newPath = Path.Combine(Path.GetDirectoryName(fileData.FullDataPath), NewName);
			MovePhysicalItem(fileData.FullDataPath, newPath);
		}

		public void DeleteFilesystemItem(GardaliaFileData fileData)
		{
			if (fileData.Backup)
				return;
			if (Directory.Exists(fileData.FullDataPath))
				Directory.Delete(fileData.FullDataPath, true);
			else if (System.IO.File.Exists(fileData.FullDataPath))
				System.IO.File.Delete(fileData.FullDataPath);
		}

		public void UpdateFileId(string oldid, string newid)
		{
			UpdateFileId(LoadFileData(oldid), newid);
		}

		public void UpdateFileId(GardaliaFileData currentData, string newid)
		{
			if (currentData == null)
				return;
			newid = NormaliseId(newid);
			string oldid = currentData.Id;
			if (StringComparer.OrdinalIgnoreCase.Equals(oldid, newid))
				return;
			Execute("DELETE FROM Files WHERE Id = @p0", ToGuid(newid));
			Execute("UPDATE Files SET Id = @p1 WHERE Id = @p0", ToGuid(oldid), ToGuid(newid));
			Execute("UPDATE Files SET ParentId = @p1 WHERE ParentId = @p0", ToGuid(oldid), ToGuid(newid));
			Execute("DELETE FROM ChangeLogs WHERE FileId = @p0", ToGuid(oldid));
			lock (_cache)
			{
				_cache.Remove(oldid);
				foreach (GardaliaFileData child in _cache.Values)
					if (StringComparer.OrdinalIgnoreCase.Equals(child.ParentId, oldid))
						child.ParentId = newid;
				currentData.Id = newid;
				_cache[newid] = currentData;
			}
			SaveFileData(currentData);
		}

		public void UpdateMapEntry(string id, string parentid, string name, string path)
		{
			GardaliaFileData fd = LoadFileData(id);
			if (fd == null)
				return;
			fd.ParentId = NormaliseId(parentid);
			fd.FileName = name;
			SaveFileData(fd);
			PopulatePaths(fd);
		}

		public void SwitchFileLocations(string fileid1, string fileid2)
		{
			GardaliaFileData a = LoadFileData(fileid1), b = LoadFileData(fileid2);
			if (a == null || b == null)
				return;
			string parent = a.ParentId, name = a.FileName;
			a.ParentId = b.ParentId;
			a.FileName = "\u0001" + b.FileName;
			SaveFileData(a);
			b.ParentId = parent;
			b.FileName = name;
			SaveFileData(b);
			a.FileName = a.FileName.Substring(1);
			SaveFileData(a);
			PopulatePaths(a);
			PopulatePaths(b);
		}

		public void ClearFile(GardaliaFileData fileData)
		{
			if (!fileData.Backup && fileData.Type == FileType.File && System.IO.File.Exists(fileData.FullDataPath))
				System.IO.File.Delete(fileData.FullDataPath);
			fileData.DataId = 0;
			fileData.Hash = null;
			fileData.Checksum = 0;
			fileData.FullChecksum = 0;
			fileData.Encryption = 0;
			SaveFileData(fileData);
		}

		#endregion

		#region Change log

		public void LogChange(GardaliaFileData fileData, ChangeType type, string oldname, string oldparentid)
		{
			if (fileData == null)
				return;
			// Ready marks a newly found backup file as ready for its contents to be hashed and sent.
			if (type == ChangeType.Ready)
				type = ChangeType.Contents;
			{
				fileData.LogChange(new Change(type, oldname ?? string.Empty, oldparentid ?? string.Empty));
				SaveFileData(fileData);
			}
			if (_session.SynchronisationHandler != null)
				_session.SynchronisationHandler.AddEntryToStack(fileData, type);
		}

		public void LogChange(GardaliaFileData fileData, ChangeType type)
		{
			LogChange(fileData, type, string.Empty, string.Empty);
		}

		public void LogChange(string path, ChangeType type, string oldname, string oldparentid)
		{
			LogChange(GetFileDataByPath(path), type, oldname, oldparentid);
		}

		public void LogChange(string path, ChangeType type)
		{
			LogChange(path, type, string.Empty, string.Empty);
		}

		/// <summary>
		/// Puts every pending change back on the synchronisation stack, on a thread of its own.
		/// justRebuild only rebuilds; otherwise the call waits for the rebuild to end.
		/// </summary>
		public void RebuildChangeStack(bool justRebuild)
		{
			Thread rebuild;
			lock (_rebuildLock)
			{
				AbortRebuildThread();
				_abortRebuild = false;
				rebuild = new Thread(() =>
				{
					foreach (object[] row in Query("SELECT FileId FROM ChangeLogs"))
					{
						if (_abortRebuild)
							break;
						GardaliaFileData fd = LoadFileData(IdOf(row[0]));
						if (fd == null || _session.SynchronisationHandler == null)
							continue;
						foreach (Change change in fd.ChangeLog)
							_session.SynchronisationHandler.AddEntryToStack(fd, change.Type);
					}
				}) { IsBackground = true, Name = "Rebuild change stack" };
				rebuild.Start();
				_rebuildThread = rebuild;
			}
			if (!justRebuild)
				rebuild.Join();
		}

		public void AbortRebuildThread()
		{
			lock (_rebuildLock)
			{
				_abortRebuild = true;
				Thread t = _rebuildThread;
				if (t != null && t != Thread.CurrentThread && t.IsAlive)
					t.Join(5000);
				_rebuildThread = null;
			}
		}

		public void DumpDirtyIds(List<string> ids)
		{
			foreach (string id in ids)
				_session.LogEvent(this, "Dirty id {0}", id);
		}

		#endregion

		#region Data files and state

		public void StoreHash(string id, string hash, uint crc, long filesize, DateTime modifiedDate)
		{
			GardaliaFileData fd = LoadFileData(id);
			if (fd == null)
				return;
			fd.Hash = hash;
			fd.FullChecksum = crc;
			fd.Size = filesize;
			fd.ModifiedDate = modifiedDate;
			SaveFileData(fd);
			// With its hash known the changed file goes on to be sent.
			if (_session.SynchronisationHandler != null && (fd.ChangeLogContains(ChangeType.Contents) || fd.ChangeLogContains(ChangeType.Upload)))
				_session.SynchronisationHandler.HashSet(fd);
		}

		public void SetDownloadState(string fileid, bool downloading, bool online, long dataid)
		{
			SetDownloadState(LoadFileData(fileid), downloading, online, dataid);
		}

		public void SetDownloadState(GardaliaFileData fileData, bool downloading, bool online, long dataid)
		{
			if (fileData == null)
				return;
			fileData.Downloading = downloading;
			fileData.Online = online;
			if (dataid > 0)
				fileData.DataId = dataid;
			SaveFileData(fileData);
		}

		public long GetFileSize(GardaliaFileData fileData, bool resync)
		{
			if (fileData.Type == FileType.Folder)
				return 0;
			var info = new FileInfo(fileData.FullDataPath);
			if (!info.Exists)
				return resync ? 0 : fileData.Size;
			if (resync && info.Length != fileData.Size)
			{
				fileData.Size = info.Length;
				SaveFileData(fileData);
			}
			return info.Length;
		}

		public long GetFileSize(GardaliaFileData fileData)
		{
			return GetFileSize(fileData, false);
		}

		public Stream OpenFile(string path, bool create, bool write, bool UseEncryption)
		{
			if (create)
				CreatePathToObject(path);
			return new FileStream(path, create ? FileMode.OpenOrCreate : FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		}

		public Stream OpenFile(GardaliaFileData fileData)
		{
			return OpenFile(fileData, false, false);
		}

		public Stream OpenFile(GardaliaFileData fileData, bool create, bool write)
		{
			return OpenFile(fileData.FullDataPath, create, write, false);
		}

		public Stream OpenFile(GardaliaFileData fileData, bool create, bool write, string path)
		{
			return OpenFile(string.IsNullOrEmpty(path) ? fileData.FullDataPath : path, create, write, false);
		}

		public bool HasMetaData(string path)
		{
			return GetFileIdFromPath(path) != null;
		}

		public bool IsDirectoryEmpty(string path)
		{
			return !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any();
		}

		public bool PhysicalItemExists(string path)
		{
			return System.IO.File.Exists(path) || Directory.Exists(path);
		}

		public bool PhysicalItemExists(GardaliaFileData fileData)
		{
			return PhysicalItemExists(fileData.FullDataPath);
		}

		public void ShowFileAsLive(GardaliaFileData fileData)
		{
			SetDownloadState(fileData, false, false, 0);
		}

		public void ShowFileAsOnline(GardaliaFileData fileData)
		{
			SetDownloadState(fileData, false, true, 0);
		}

		public void ShowFileAsChanged(GardaliaFileData fileData)
		{
			if (_session.FileSystem != null && !fileData.Backup)
				_session.FileSystem.NotifyFileChanged(fileData.Path);
		}

		public byte[] GetThumbnail(GardaliaFileData fileData)
		{
			return new byte[0];
		}

		public bool ShouldTransfer(GardaliaFileData fileData)
		{
			if (fileData == null || fileData.Deleted || fileData.DontTransfer || fileData.Type != FileType.File)
				return false;
			if (fileData.Backup)
				return !BackupExclusionCheck(fileData.FullDataPath, false, fileData.Temporary, true);
			return true;
		}

		public void EnterLockedSection()
		{
			Monitor.Enter(_section);
		}

		public void LeaveLockedSection()
		{
			Monitor.Exit(_section);
		}

		public void GetFileTimes(GardaliaFileData fileData, out DateTime CreationTime, out DateTime LastAccessTime, out DateTime LastWriteTime)
		{
			var info = new FileInfo(fileData.FullDataPath);
			bool exists = info.Exists || Directory.Exists(fileData.FullDataPath);
			CreationTime = exists ? info.CreationTime : fileData.CreationDate;
			LastAccessTime = exists ? info.LastAccessTime : fileData.LastAccessDate;
			LastWriteTime = exists ? info.LastWriteTime : fileData.ModifiedDate;
		}

		public void SetFileAttributes(GardaliaFileData fileData, bool? Hidden, bool? ReadOnly, bool? Temporary, DateTime? CreationTime, DateTime? LastAccess, DateTime? LastWrite)
		{
			if (Hidden.HasValue) fileData.Hidden = Hidden.Value;
			if (ReadOnly.HasValue) fileData.ReadOnly = ReadOnly.Value;
			if (Temporary.HasValue) fileData.Temporary = Temporary.Value;
			if (CreationTime.HasValue) fileData.CreationDate = CreationTime.Value;
			if (LastAccess.HasValue) fileData.LastAccessDate = LastAccess.Value;
			if (LastWrite.HasValue) fileData.ModifiedDate = LastWrite.Value;
			SaveFileData(fileData);
			if (!fileData.Backup && System.IO.File.Exists(fileData.FullDataPath))
			{
				if (LastWrite.HasValue) System.IO.File.SetLastWriteTime(fileData.FullDataPath, LastWrite.Value);
				if (CreationTime.HasValue) System.IO.File.SetCreationTime(fileData.FullDataPath, CreationTime.Value);
			}
		}

		public IEnumerationContext GetEnumerationContext(string relativePath, string mask)
		{
			return null;
		}

		public void RemarkFilesForDownload()
		{
			foreach (object[] row in Query("SELECT Id FROM Files WHERE Deleted = 0 AND Backup = 0 AND Type = @p0 AND DownloadPref = @p1", (short)FileType.File, (short)DownloadPreference.Download))
			{
				GardaliaFileData fd = LoadFileData(IdOf(row[0]));
				if (fd != null && !System.IO.File.Exists(fd.FullDataPath) && _session.SynchronisationHandler != null)
					_session.SynchronisationHandler.QueueForDownload(fd);
			}
		}

		#endregion

		#region Settings, peers, team folders

		public string RetrieveSettingValue(string setting)
		{
			object v = Scalar("SELECT Value FROM Settings WHERE Name = @p0", setting);
			return v == null || v == DBNull.Value ? null : Convert.ToString(v);
		}

		public void UpdateSetting(string setting, string value)
		{
			if (Execute("UPDATE Settings SET Value = @p1 WHERE Name = @p0", setting, value) == 0)
				Execute("INSERT INTO Settings (Name, Value) VALUES (@p0, @p1)", setting, value);
		}

		public string[] GetExcludedPeers()
		{
			string v = RetrieveSettingValue("excludedpeers");
			return string.IsNullOrEmpty(v) ? new string[0] : v.Split('|');
		}

		public void WriteExcludedPeerList(string[] peers)
		{
			UpdateSetting("excludedpeers", string.Join("|", peers ?? new string[0]));
		}

		public void SetBriefcaseRootId(string rootid)
		{
			_rootId = NormaliseId(rootid);
			UpdateSetting("rootid", _rootId);
		}

		public bool CheckAndRepairInternals()
		{
			return true;
		}

		public void SetTeamFolderPermissions(List<TeamFolderMapping> mappings, bool fromPresync)
		{
			Execute("DELETE FROM TeamFolderMappings");
			lock (_teamFolders)
			{
				_teamFolders.Clear();
				foreach (TeamFolderMapping m in mappings)
				{
					_teamFolders[NormaliseId(m.FileId)] = m.Permission;
					Execute("INSERT INTO TeamFolderMappings (FileId, Permission) VALUES (@p0, @p1)", ToGuid(m.FileId), (short)m.Permission);
				}
			}
		}

		public TeamFolderPermissions GetPermissionForRootId(string rootid)
		{
			lock (_teamFolders)
			{
				TeamFolderPermissions p;
				if (!string.IsNullOrEmpty(rootid) && _teamFolders.TryGetValue(NormaliseId(rootid), out p))
					return p;
			}
			return TeamFolderPermissions.ReadWrite;
		}

		public int GetTeamFolderCount()
		{
			lock (_teamFolders)
				return _teamFolders.Count;
		}

		private TeamFolderPermissions? TeamFolderOf(string path)
		{
			GardaliaFileData fd = GetFileDataByPath(path);
			while (fd != null)
			{
				lock (_teamFolders)
				{
					TeamFolderPermissions p;
					if (_teamFolders.TryGetValue(fd.Id, out p))
						return p;
				}
				fd = LoadFileData(fd.ParentId);
			}
			return null;
		}

		public bool IsPathReadonly(string path)
		{
			return IsPathReadonly(path, false);
		}

		public bool IsPathReadonly(string path, bool returnForRoot)
		{
			TeamFolderPermissions? p = TeamFolderOf(path);
			return p.HasValue ? p.Value != TeamFolderPermissions.ReadWrite : returnForRoot && GetParentId(path) == _rootId;
		}

		public bool IsPathRetainedTeamFolder(string path)
		{
			return false;
		}

		public bool HasAcessToFolder(string path)
		{
			TeamFolderPermissions? p = TeamFolderOf(path);
			return !p.HasValue || p.Value != TeamFolderPermissions.None;
		}

		public string GetIconPathForDesktopIni(string path)
		{
			return string.Empty;
		}

		public IIntegrityCheckHandler GetIntegrityHandler(bool isBackup)
		{
			return new SQLiteBackupIntegrityHandler(_session, this, _basePath, BackupRootId);
		}

		#endregion

		#region Backup set

		public ICollection ReadBackupRoots()
		{
			return _backupSet.BackupRoots;
		}

		/// <summary>
		/// Builds the backup set from the root folders in the database and their stored paths.
		/// </summary>
		public void LoadBackupMetadata()
		{
			var set = new BackupSet();
			foreach (object[] row in LoadAllBackupRoots())
			{
				GardaliaFileData root = LoadFileData(IdOf(row[0]));
				BackupRoot backupRoot = set.AddBackupRoot(root);
				if (backupRoot == null)
					continue;
				foreach (object[] p in Query("SELECT Path, Include FROM BackupPaths WHERE RootPath = @p0 ORDER BY length(Path)", backupRoot.Path))
				{
					if (Convert.ToBoolean(p[1]))
						backupRoot.IncludePath(Convert.ToString(p[0]));
					else
						backupRoot.ExcludePath(Convert.ToString(p[0]));
				}
			}
			_backupSet.Clear();
			foreach (BackupRoot root in set.BackupRoots)
				_backupSet.AddMergedBackupRoot(LoadFileData(root.Id), root);
		}

		public IBackupSetProxy CreateBackupSetProxy()
		{
			return new BackupSetProxy(_backupSet.Clone(), _session);
		}

		public IBackupRoot AddBackedUpFolder(GardaliaFileData backup)
		{
			BackupRoot root = _backupSet.AddBackupRoot(backup);
			if (root != null)
				SaveBackupPaths(root);
			return root;
		}

		public IBackupRoot RemoveBackedUpFolder(string dataPath)
		{
			BackupRoot root = _backupSet.RemoveBackupRoot(dataPath);
			if (root != null)
				Execute("DELETE FROM BackupPaths WHERE RootPath = @p0", root.Path);
			return root;
		}

		public void ClearBackupRoots()
		{
			_backupSet.Clear();
			Execute("DELETE FROM BackupPaths");
		}

		public void CommitBackupSet(IBackupSet newBackupSet)
		{
			CommitBackupSet(newBackupSet, null);
		}

		public void CommitBackupSet(IBackupSet newBackupSet, IFileProgress progressDlg)
		{
			BackupSetChanges changes = newBackupSet.DiffFrom(_backupSet);
			ApplyBackupSetChanges(changes, progressDlg);
		}

		/// <summary>
		/// A new root gets its folder metadata (created on the server through the change stack);
		/// a removed one is marked deleted; a changed one keeps its folder and takes the new
		/// inclusions and exclusions.
		/// </summary>
		public void ApplyBackupSetChanges(BackupSetChanges changes, IFileProgress progressDlg)
		{
			foreach (BackupRoot removed in changes.Removed)
			{
				GardaliaFileData data = LoadFileData(LoadIdByParentIdAndName(BackupRootId, removed.Path, false));
				RemoveBackedUpFolder(removed.Path);
				if (data != null)
				{
					DeleteFileMetaData(data.Id, false);
					data.ClearChangeLog();
					LogChange(data, ChangeType.Delete);
				}
			}
			foreach (BackupRoot added in changes.Added)
			{
				GardaliaFileData data = LoadFileData(LoadIdByParentIdAndName(BackupRootId, added.Path, false));
				if (data == null)
				{
					data = new GardaliaFileData(added.Path, Guid.NewGuid().ToString("N"))
					{
						ParentId = BackupRootId,
						FileName = added.Path,
						Type = FileType.Folder,
						Backup = true,
						Hidden = added.Hidden,
						ModifiedDate = Directory.Exists(added.Path) ? Directory.GetLastWriteTime(added.Path) : DateTime.Now
					};
					data = CreateNewFileMetadata(data);
					LogChange(data, ChangeType.Create);
				}
				BackupRoot root = _backupSet.AddMergedBackupRoot(data, added) ?? _backupSet.GetBackupRootAtPath(added.Path);
				SaveBackupPaths(root);
			}
			foreach (BackupRoot changed in changes.Changed)
			{
				BackupRoot current = _backupSet.GetBackupRootAtPath(changed.Path);
				if (current == null)
					continue;
				GardaliaFileData data = LoadFileData(current.Id);
				_backupSet.RemoveBackupRoot(current);
				BackupRoot root = data != null ? _backupSet.AddMergedBackupRoot(data, changed) : null;
				if (root != null)
					SaveBackupPaths(root);
				_backupSet.FireOnBackupRootUpdated(root);
			}
		}

		private void SaveBackupPaths(BackupRoot root)
		{
			if (root == null)
				return;
			Execute("DELETE FROM BackupPaths WHERE RootPath = @p0", root.Path);
			foreach (string p in root.Exclusions)
				Execute("INSERT INTO BackupPaths (RootPath, Path, Include) VALUES (@p0, @p1, 0)", root.Path, p);
			foreach (string p in root.Inclusions)
				Execute("INSERT INTO BackupPaths (RootPath, Path, Include) VALUES (@p0, @p1, 1)", root.Path, p);
		}

		public List<string> LoadRootNodes()
		{
			string v = RetrieveSettingValue("rootnodes");
			return string.IsNullOrEmpty(v) ? new List<string>() : v.Split('|').ToList();
		}

		public void SaveRootNodes(List<string> rootNodes)
		{
			UpdateSetting("rootnodes", string.Join("|", rootNodes ?? new List<string>()));
		}

		private void LoadLocalExclusions()
		{
			_excludedExtensions = Query("SELECT extension, description, issystem, localisationkey FROM LocalBackupExclusions").Select(r => new LocalBackupExclusions
			{
				Extension = Convert.ToString(r[0]),
				Description = r[1] == DBNull.Value ? null : Convert.ToString(r[1]),
				IsSystem = Convert.ToBoolean(r[2]),
				LocalisationKey = r[3] == DBNull.Value ? null : Convert.ToString(r[3])
			}).ToList();
		}

		public void UpdateLocalBackupExclusions(List<LocalBackupExclusions> exclusions)
		{
			Execute("DELETE FROM LocalBackupExclusions");
			foreach (LocalBackupExclusions e in exclusions ?? new List<LocalBackupExclusions>())
				Execute("INSERT INTO LocalBackupExclusions (extension, description, issystem, localisationkey) VALUES (@p0, @p1, @p2, @p3)", e.Extension, e.Description, e.IsSystem, e.LocalisationKey);
			LoadLocalExclusions();
		}

		public void SetBackupExclusions(List<BackupExclusion> exclusions)
		{
			_serverExclusions = (exclusions ?? new List<BackupExclusion>()).ToArray();
		}

		/// <summary>
		/// The partial config lines: regex|apply(Briefcase/Backup/Both)|minMB|maxMB|blocksize|InKB/InPercentage|maxchange.
		/// </summary>
		public void SetPartialConfig(string fileContents)
		{
			lock (_partialRules)
			{
				_partialRules.Clear();
				foreach (string line in (fileContents ?? string.Empty).Split('\n'))
				{
					string[] p = line.Trim().Split('|');
					if (p.Length != 7)
						continue;
					try
					{
						_partialRules.Add(new PartialUploadRule(new Regex(p[0], RegexOptions.IgnoreCase),
							(PartialUploadRule.ApplyTypes)Enum.Parse(typeof(PartialUploadRule.ApplyTypes), p[1], true),
							long.Parse(p[2]) * 1048576, long.Parse(p[3]) * 1048576, long.Parse(p[4]),
							(PartialUploadRule.BlockSizeTypes)Enum.Parse(typeof(PartialUploadRule.BlockSizeTypes), p[5], true),
							double.Parse(p[6], System.Globalization.CultureInfo.InvariantCulture)));
					}
					catch (Exception ex)
					{
						_session.LogEvent(this, "Bad partial upload rule {0}: {1}", line, ex.Message);
					}
				}
			}
		}

		public bool ShouldAttemptPartialUpload(GardaliaFileData _filedata, out PartialUploadRule rule)
		{
			lock (_partialRules)
				rule = _partialRules.FirstOrDefault(r => r.IsMatch(_filedata, _filedata.FileName));
			return rule != null;
		}

		public void GetBackupSize(out long totalSize, out long remainingSize)
		{
			totalSize = Convert.ToInt64(Scalar("SELECT IFNULL(SUM(Size),0) FROM Files WHERE Deleted = 0 AND Backup = 1 AND Type = @p0", (short)FileType.File));
			remainingSize = 0;
			foreach (object[] row in Query("SELECT FileId FROM ChangeLogs"))
			{
				GardaliaFileData fd = LoadFileData(IdOf(row[0]));
				if (fd != null && fd.Backup && !fd.Deleted && fd.ChangeLogContains(ChangeType.Contents))
					remainingSize += fd.Size;
			}
		}

		public void RecreateRequiredSnapshots()
		{
		}

		#endregion

		#region Backup checks and scanning

		public bool CheckBackupFileExists(GardaliaFileData fileData)
		{
			return fileData.Type == FileType.Folder ? Directory.Exists(fileData.FullDataPath) : System.IO.File.Exists(fileData.FullDataPath);
		}

		public bool GetBackupFileDetails(GardaliaFileData fileData, out long size, out DateTime LastWriteTime)
		{
			var info = new FileInfo(fileData.FullDataPath);
			size = info.Exists ? info.Length : 0;
			LastWriteTime = info.Exists ? info.LastWriteTime : DateTime.MinValue;
			return info.Exists;
		}

		/// <summary>
		/// True when the file on disk still has the size and modification time the metadata holds.
		/// </summary>
		public bool CheckBackupFileDetails(GardaliaFileData fileData)
		{
			long size;
			DateTime modified;
			return GetBackupFileDetails(fileData, out size, out modified) && size == fileData.Size && modified == fileData.ModifiedDate;
		}

		public bool InternalBackupExclusionCheck(GardaliaFileData fileData)
		{
			string path = fileData.FullDataPath ?? string.Empty;
			return path.StartsWith(_basePath ?? "\0", StringComparison.OrdinalIgnoreCase)
				|| path.IndexOf(Sep + "$LDMAP$", StringComparison.OrdinalIgnoreCase) >= 0
				|| path.EndsWith(ExclusionExtension, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True when the item must not be backed up: internal files, temporary items, paths the
		/// backup set leaves out, server exclusions and (with checkClientExclusions) the user's
		/// excluded extensions.
		/// </summary>
		public bool BackupExclusionCheck(string fullDataPath, bool isFolder, bool? isTemporary, bool checkClientExclusions)
		{
			if (InternalBackupExclusionCheck(new GardaliaFileData { FullDataPath = fullDataPath }))
				return true;
			if (isTemporary == true)
				return true;
			if (!_backupSet.IsIncludedForBackup(fullDataPath, !isFolder) && !(isFolder && _backupSet.IsIncludeOrHasInclusions(fullDataPath)))
				return true;
			string name = Path.GetFileName(fullDataPath.TrimEnd('/', '\\'));
			if (!_session.Config.IgnoreServerExclusions)
				foreach (BackupExclusion e in _serverExclusions)
					if (e.Compare(fullDataPath, true, !isFolder))
						return true;
			if (checkClientExclusions && !isFolder)
			{
				string ext = Path.GetExtension(name);
				foreach (LocalBackupExclusions e in _excludedExtensions)
					if (!string.IsNullOrEmpty(e.Extension) && string.Equals("." + e.Extension.TrimStart('.', '*'), ext, StringComparison.OrdinalIgnoreCase))
						return true;
			}
			return false;
		}

		public void DeleteBackupFileOrFolder(string path, ScanContext context)
		{
			DeleteBackupItem(GetFileDataByPath(path));
		}

		/// <summary>
		/// Marks the item and everything below it deleted and sends the delete.
		/// </summary>
		public void DeleteBackupItem(GardaliaFileData fd)
		{
			if (fd == null || fd.Deleted)
				return;
			DeleteFileMetaData(fd.Id, false);
			fd.RemoveAllChangeTypes(ChangeType.Contents);
			LogChange(fd, ChangeType.Delete);
		}

		public FolderScanBase GetFolderScanner(ScanContext context, IUserSession userSession, bool recurseSubFolders)
		{
			return new BackupFolderScanner(context, userSession, recurseSubFolders, this);
		}

		#endregion

		#region Crypto

		public List<string> GetFilesToCrypt(bool NeedEncrypting)
		{
			return new List<string>();
		}

		public void CancelCrypto(GardaliaFileData fileData)
		{
		}

		public void AbortCrypto(string id, string path)
		{
		}

		public void StopCrypto()
		{
		}

		public void StartCrypto(bool waitUntilStarted = false)
		{
		}

		public long GetCryptoRemaining(bool NeedEncrypting)
		{
			return 0;
		}

		#endregion
	}
}
