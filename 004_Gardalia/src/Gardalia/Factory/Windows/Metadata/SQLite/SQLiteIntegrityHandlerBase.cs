using System;
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Factory.Windows.Metadata.SQLite
{
	/// <summary>
	/// Shared part of the integrity checks over the SQLite metadata: the events to the check's
	/// dialog and queue, the server items handed in, and row updates.
	/// </summary>
	public abstract class SQLiteIntegrityHandlerBase : IIntegrityCheckHandler
	{
		protected readonly IUserSession _userSession;
		protected readonly SQLiteMetaHandler _metadataHandler;
		protected readonly IUnicodePathTools _pathTools;
		protected readonly Dictionary<long, List<string>> _datamap = new Dictionary<long, List<string>>();
		protected volatile bool _aborted;
		private readonly List<IntegrityFix> _fixes = new List<IntegrityFix>();
		private readonly List<string> _lostFiles = new List<string>();
		private readonly List<long> _uploadedDataIds = new List<long>();

		protected SQLiteIntegrityHandlerBase(IUserSession userSession, SQLiteMetaHandler metadataHandler)
		{
			_userSession = userSession;
			_metadataHandler = metadataHandler;
			_pathTools = userSession.SystemTools.UnicodePathTools;
		}

		public event Action<int> OnUpdateProgress;
		public event Action<string> OnUpdateStatus;
		public event Action<string> OnLogEvent;
		public event Action<bool> OnSetUnknownProgress;
		public event GetFileDetailsDelegate OnGetFileDetails;
		public event TransmitUpdateDelegate OnTransmitUpdate;
		public event GetChildItemsDelegate OnGetChildItems;
		public event GetString<string> OnGetResourceString;

		public List<IntegrityFix> Fixes { get { return _fixes; } }
		public List<string> LostFiles { get { return _lostFiles; } }
		public bool Aborted { get { return _aborted; } }
		public abstract bool Initialised { get; }

		public abstract void StartIntegrityCheck();
		public abstract void PrepareServerItems(int filecount);
		public abstract void AddFileId(FileId file);
		public abstract void AddFileId(FileId file, bool uploaded, string rootid);
		public abstract void PerformIntegrityCheck();

		public virtual void SetTeamFolderPermissions(List<TeamFolderMapping> mappings)
		{
			_metadataHandler.SetTeamFolderPermissions(mappings, false);
		}

		public List<long> GetUploadedDataIds()
		{
			return new List<long>(_uploadedDataIds);
		}

		/// <summary>
		/// The items whose data the server no longer holds: their data id is cleared so the data is
		/// sent again.
		/// </summary>
		public List<KeyValuePair<GardaliaFileData, long>> SetInvalidDataIds(List<long> dataids)
		{
			var result = new List<KeyValuePair<GardaliaFileData, long>>();
			foreach (long dataid in dataids)
			{
				List<string> ids;
				if (!_datamap.TryGetValue(dataid, out ids))
					continue;
				foreach (string id in ids)
				{
					GardaliaFileData fd = _metadataHandler.LoadFileData(id);
					if (fd != null)
						result.Add(new KeyValuePair<GardaliaFileData, long>(fd, dataid));
				}
			}
			return result;
		}

		public void Abort()
		{
			_aborted = true;
		}

		protected void LogEvent(string message)
		{
			_userSession.LogEvent(this, message);
			if (OnLogEvent != null)
				OnLogEvent(message);
		}

		protected string GetResourceString(string key)
		{
			return OnGetResourceString != null ? OnGetResourceString(key) : _userSession.GetResourceString(key);
		}

		protected void UpdateProgress(double percent)
		{
			if (OnUpdateProgress != null)
				OnUpdateProgress((int)percent);
		}

		protected void UpdateStatus(string status)
		{
			if (OnUpdateStatus != null)
				OnUpdateStatus(status);
		}

		protected void SetUnknownProgress(bool unknown)
		{
			if (OnSetUnknownProgress != null)
				OnSetUnknownProgress(unknown);
		}

		protected void TransmitUpdate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate)
		{
			_fixes.Add(new IntegrityFix { Id = fileid, Description = updateType + " " + (path ?? string.Empty) });
			if (OnTransmitUpdate != null)
				OnTransmitUpdate(fileid, path, updateType, fileType, downSync, forceUpdate);
		}

		protected Gardalia.Objects.File GetFileDetails(string fileid)
		{
			return OnGetFileDetails != null ? OnGetFileDetails(fileid) : null;
		}

		protected IEnumerable<FileId> GetChildItems(string fileid)
		{
			return OnGetChildItems != null ? OnGetChildItems(fileid) : new FileId[0];
		}

		/// <summary>
		/// Moves the row under a new parent.
		/// </summary>
		protected void UpdateDB(string id, string newParentId)
		{
			GardaliaFileData fd = _metadataHandler.LoadFileData(id);
			if (fd == null)
				return;
			fd.ParentId = newParentId;
			_metadataHandler.SaveFileData(fd);
		}

		/// <summary>
		/// Marks the row deleted or live.
		/// </summary>
		protected void UpdateDB(string id, bool deleted)
		{
			GardaliaFileData fd = _metadataHandler.LoadFileData(id);
			if (fd == null)
				return;
			fd.Deleted = deleted;
			_metadataHandler.SaveFileData(fd);
		}
	}
}
