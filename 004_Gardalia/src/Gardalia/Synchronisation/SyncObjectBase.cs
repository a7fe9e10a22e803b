using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.SocketClient;
using Gardalia.Synchronisation.DataTransfer;

namespace Gardalia.Synchronisation
{
	/// <summary>
	/// Base of every item the synchronisation queues send: holds the session, forwards the socket
	/// events, and gives the items the queueing, metadata and conflict helpers they share.
	/// </summary>
	public abstract class SyncObject : ICommunicationObject, ILogName
	{
		/// <summary>
		/// Milliseconds an item waits for its own completion.
		/// </summary>
		public const int TIMEOUT = 120000;

		protected internal IUserSession _usersession;
		protected internal ISynchronisationHandlerInternal _synchronisationHandler;
		protected internal INotificationManager _notificationManager;

		private readonly string _uniqueIdentifier;
		private int _sendCount;
		private bool _isBackup;
		private bool _priorityQueued;

		protected SyncObject(IUserSession session)
			: this(session, string.Empty, false)
		{
		}

		protected SyncObject(IUserSession session, string uniqueIdentifier)
			: this(session, uniqueIdentifier, false)
		{
		}

		/// <param name="wrapper">True for items that stand for or wrap another, and take the
		/// session as it is.</param>
		protected SyncObject(IUserSession session, string uniqueIdentifier, bool wrapper)
		{
			_uniqueIdentifier = uniqueIdentifier ?? string.Empty;
			AssignSession(session);
		}

		#region Events

		private GetAdditionalDataDelegate _onGetAdditionalData;
		private DetailRetrievedDelegate _onDetailsRetrieved;
		private SendAdditionalDataDelegate _onSendAdditionalData;
		private GetPassPhraseDelegate _onGetPassPhrase;
		private GetInitVectorDelegate _onGetInitVector;
		private CloseDataPortDelegate _onCloseDataPort;
		private ResetSocketTimeoutDelegate _onResetTimeout;
		private UpdateConnectionDetails _onUpdateConnection;

		public virtual event GetAdditionalDataDelegate OnGetAdditionalData { add { _onGetAdditionalData += value; } remove { _onGetAdditionalData -= value; } }
		public virtual event DetailRetrievedDelegate OnDetailsRetrieved { add { _onDetailsRetrieved += value; } remove { _onDetailsRetrieved -= value; } }
		public virtual event SendAdditionalDataDelegate OnSendAdditionalData { add { _onSendAdditionalData += value; } remove { _onSendAdditionalData -= value; } }
		public virtual event GetPassPhraseDelegate OnGetPassPhrase { add { _onGetPassPhrase += value; } remove { _onGetPassPhrase -= value; } }
		public virtual event GetInitVectorDelegate OnGetInitVector { add { _onGetInitVector += value; } remove { _onGetInitVector -= value; } }
		public virtual event CloseDataPortDelegate OnCloseDataPort { add { _onCloseDataPort += value; } remove { _onCloseDataPort -= value; } }
		public virtual event ResetSocketTimeoutDelegate OnResetTimeout { add { _onResetTimeout += value; } remove { _onResetTimeout -= value; } }
		public virtual event UpdateConnectionDetails OnUpdateConnection { add { _onUpdateConnection += value; } remove { _onUpdateConnection -= value; } }

		/// <summary>
		/// Raised when the item hands its conversation on to another item.
		/// </summary>
		public event MorphItemDelegate OnMorphItem;

		/// <summary>
		/// Moves every socket subscriber of this item onto the item that replaces it.
		/// </summary>
		public void ShiftEvents(SyncObject newitem)
		{
			newitem._onGetAdditionalData += _onGetAdditionalData;
			newitem._onSendAdditionalData += _onSendAdditionalData;
			newitem._onGetPassPhrase += _onGetPassPhrase;
			newitem._onGetInitVector += _onGetInitVector;
			newitem._onCloseDataPort += _onCloseDataPort;
			newitem._onResetTimeout += _onResetTimeout;
			newitem._onUpdateConnection += _onUpdateConnection;
			_onGetAdditionalData = null;
			_onSendAdditionalData = null;
			_onGetPassPhrase = null;
			_onGetInitVector = null;
			_onCloseDataPort = null;
			_onResetTimeout = null;
			_onUpdateConnection = null;
		}

		#endregion

		#region Overridables

		public virtual Message Message
		{
			get { return null; }
		}

		public virtual SyncDirection Direction
		{
			get { return SyncDirection.Information; }
		}

		public virtual string DisplayName
		{
			get { return LogName; }
		}

		public virtual string LogName
		{
			get { return GetType().Name; }
		}

		public virtual string UniqueIdentifier
		{
			get { return _uniqueIdentifier; }
		}

		public virtual bool CanRequeue
		{
			get { return true; }
		}

		public virtual bool IsBackup
		{
			get { return _isBackup; }
			set { _isBackup = value; }
		}

		public virtual int SendCount
		{
			get { return _sendCount; }
			internal set { _sendCount = value; }
		}

		public virtual bool PriorityQueued
		{
			get { return _priorityQueued; }
			set { _priorityQueued = value; }
		}

		public virtual void SetUserSession(IUserSession newsession)
		{
			AssignSession(newsession);
		}

		/// <summary>
		/// Takes the session's handlers; the constructors use this rather than the virtual
		/// SetUserSession, which a wrapper overrides to reach the item it wraps.
		/// </summary>
		private void AssignSession(IUserSession newsession)
		{
			_usersession = newsession;
			if (newsession != null)
			{
				_synchronisationHandler = newsession.SynchronisationHandler;
				_notificationManager = newsession.NotificationManager;
			}
		}

		/// <summary>
		/// True when the item has finished with the reply; false sends Message again.
		/// </summary>
		public virtual bool TransmissionComplete(Message msg)
		{
			return true;
		}

		public virtual void TransmissionFail(FailureReason reason, string message)
		{
			TransmissionFail(reason, message, false);
		}

		public virtual void TransmissionFail(FailureReason reason, string message, bool ThrowException)
		{
			LogEvent("Transmission failed ({0}): {1}", reason, message);
			if (ThrowException)
				throw new Exception(message);
		}

		#endregion

		#region Helpers

		public static bool StringsMatch(string a, string b)
		{
			return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
		}

		protected void LogEvent(Message msg)
		{
			LogEvent("Reply {0}", msg.Code);
		}

		public void LogEvent4(string message)
		{
			if (_usersession != null && _usersession.Logger != null)
				_usersession.Logger.LogEvent4(message);
		}

		public void LogEvent(string message)
		{
			if (_usersession != null)
				_usersession.LogEvent(this, message);
		}

		protected void LogEvent(string format, params object[] args)
		{
			if (_usersession != null)
				_usersession.LogEvent(this, format, args);
		}

		protected string GetResourceString(string key)
		{
			return _usersession != null ? _usersession.GetResourceString(key) : key;
		}

		public void ResetSendCount()
		{
			SendCount = 0;
		}

		public void IncrementSend()
		{
			SendCount++;
		}

		protected void DetailsRetrieved()
		{
			DetailRetrievedDelegate handler = _onDetailsRetrieved;
			if (handler != null)
				handler(this);
		}

		protected Message GetAdditionalData(Message msg)
		{
			GetAdditionalDataDelegate handler = _onGetAdditionalData;
			return handler != null ? handler(msg) : null;
		}

		protected ThrottledStreamWrapper[] SendAdditionalData(Message msg, ReadMode mode)
		{
			SendAdditionalDataDelegate handler = _onSendAdditionalData;
			return handler != null ? handler(msg, mode) : null;
		}

		protected void CloseDataPort()
		{
			CloseDataPortDelegate handler = _onCloseDataPort;
			if (handler != null)
				handler();
		}

		protected void ResetTimeouts()
		{
			ResetTimeouts(0);
		}

		protected void ResetTimeouts(int timeout)
		{
			ResetSocketTimeoutDelegate handler = _onResetTimeout;
			if (handler != null)
				handler(timeout);
		}

		protected void UpdateConnectionDetails(string ip, int? port)
		{
			UpdateConnectionDetails handler = _onUpdateConnection;
			if (handler != null)
				handler(ip, port);
		}

		/// <summary>
		/// Hands the conversation to newitem, which goes on with msg as if it had received it.
		/// </summary>
		protected bool Morph(SyncObject newitem, Message msg)
		{
			MorphItemDelegate handler = OnMorphItem;
			if (handler == null)
				return false;
			newitem.IsBackup = IsBackup;
			handler(newitem, msg);
			return true;
		}

		protected void Transmit(SyncObject item)
		{
			Transmit(item, false);
		}

		/// <summary>
		/// next puts the item at the front of its queue.
		/// </summary>
		protected void Transmit(SyncObject item, bool next)
		{
			_synchronisationHandler.QueueSyncItem(item, next, IsBackup);
		}

		public void ReQueue()
		{
			_synchronisationHandler.ReQueue(this, IsBackup);
		}

		/// <summary>
		/// Queues this item again at the front of its queue.
		/// </summary>
		protected void ReQueuePriority()
		{
			_synchronisationHandler.QueueSyncItem(this, true, IsBackup);
		}

		protected void QueueUpload(SyncObject upload)
		{
			_synchronisationHandler.QueueUploadSyncItem(upload, IsBackup);
		}

		protected void QueueDownload(SyncObject download)
		{
			_synchronisationHandler.QueueDownloadSyncItem(download, IsBackup);
		}

		protected void QueueTransfer(SyncObject transfer)
		{
			_synchronisationHandler.QueueTransfer(transfer, IsBackup);
		}

		protected void RemoveFirstChangeType(File file, ChangeType type)
		{
			RemoveFirstChangeType(_usersession.MetadataHandler.LoadFileData(file.Id), type);
		}

		protected void RemoveFirstChangeType(GardaliaFileData fileData, ChangeType type)
		{
			if (fileData == null)
				return;
			fileData.RemoveFirstChangeType(type);
			_usersession.MetadataHandler.SaveFileData(fileData);
		}

		protected void AddConflict(ConflictFile clientFile, ConflictFile serverFile, ConflictType type, Change[] changes)
		{
			LogEvent("Conflict {0} for {1}", type, clientFile != null ? clientFile.Id : serverFile.Id);
			_usersession.AddConflict(clientFile, serverFile, type, changes);
		}

		/// <summary>
		/// The server record that matches the local metadata.
		/// </summary>
		protected File BuildFileItem(GardaliaFileData fileData)
		{
			if (fileData == null)
				return null;
			return new File(fileData.Id)
			{
				ParentId = fileData.ParentId,
				Name = fileData.FileName,
				Type = fileData.Type,
				Backup = fileData.Backup,
				DataId = fileData.DataId,
				Size = fileData.Size,
				Hash = fileData.Hash,
				RowVersion = fileData.RowVersion,
				DeletedDate = fileData.Deleted ? DateTime.Now : DateTime.MinValue,
				UpdateTime = fileData.ModifiedDate,
				CreationTime = fileData.CreationDate,
				Hidden = fileData.Hidden,
				ReadOnly = fileData.ReadOnly,
				ShareId = fileData.ShareId,
				ShareType = fileData.ShareType,
				RootId = _usersession.MetadataHandler.RootId
			};
		}

		protected File BuildFileItem(string fileid)
		{
			return BuildFileItem(_usersession.MetadataHandler.LoadFileData(fileid));
		}

		/// <summary>
		/// The server's record with the local changes not yet sent laid over it.
		/// </summary>
		protected File CreateCompositeFile(File client, File server, Change[] changes)
		{
			File composite = new File(server.Pack());
			foreach (Change change in changes)
			{
				switch (change.Type)
				{
					case ChangeType.Move:
					case ChangeType.Rename:
						composite.Name = client.Name;
						composite.ParentId = client.ParentId;
						break;
					case ChangeType.Update:
						composite.Hidden = client.Hidden;
						composite.ReadOnly = client.ReadOnly;
						break;
					case ChangeType.Delete:
						composite.DeletedDate = client.DeletedDate;
						break;
				}
			}
			return composite;
		}

		/// <summary>
		/// Brings the local metadata of the item in line with the server's record.
		/// </summary>
		protected void UpdateClientItem(File serverFile)
		{
			GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(serverFile.Id);
			if (fileData == null)
				return;
			string oldPath = fileData.FullDataPath;
			fileData.ParentId = serverFile.ParentId;
			fileData.FileName = serverFile.Name;
			fileData.RowVersion = (byte[])serverFile.RowVersion.Clone();
			fileData.DataId = serverFile.DataId;
			fileData.Hidden = serverFile.Hidden;
			fileData.ReadOnly = serverFile.ReadOnly;
			fileData.ShareId = serverFile.ShareId;
			fileData.ShareType = serverFile.ShareType;
			_usersession.MetadataHandler.SaveFileData(fileData);
			_usersession.MetadataHandler.PopulatePaths(fileData);
			if (!fileData.Backup && oldPath != fileData.FullDataPath)
				_usersession.MetadataHandler.MovePhysicalItem(oldPath, fileData.FullDataPath);
		}

		/// <summary>
		/// Brings a local item in line with a server record that may carry another id.
		/// </summary>
		protected void UpdateClientItem(GardaliaFileData clientFile, File serverFile)
		{
			if (clientFile == null || serverFile == null)
				return;
			if (!StringsMatch(clientFile.Id, serverFile.Id))
				_usersession.MetadataHandler.UpdateFileId(clientFile, serverFile.Id);
			UpdateClientItem(serverFile);
		}

		protected void UpdateClientItems(params File[] serverFiles)
		{
			foreach (File f in serverFiles)
				if (f != null)
					UpdateClientItem(f);
		}

		/// <summary>
		/// The server does not know the parent: send the parent's create first, then this again.
		/// </summary>
		/// <summary>
		/// The server does not know the parent of fileid: create the parent first.
		/// </summary>
		protected bool ParentNotFound(File parent, string fileid)
		{
			GardaliaFileData child = _usersession.MetadataHandler.LoadFileData(fileid);
			string parentId = parent != null ? parent.Id : (child != null ? child.ParentId : null);
			return ParentNotFound(_usersession.MetadataHandler.LoadFileData(parentId));
		}

		protected bool ParentNotFound(File parent)
		{
			return ParentNotFound(parent != null ? _usersession.MetadataHandler.LoadFileData(parent.Id) : null);
		}

		protected bool ParentNotFound(GardaliaFileData parent)
		{
			if (parent == null || parent.Deleted)
				return true;
			LogEvent("Parent {0} not found on the server, creating it first", parent.Id);
			if (!parent.ChangeLogContains(ChangeType.Create))
			{
				parent.LogChange(new Change(ChangeType.Create));
				_usersession.MetadataHandler.SaveFileData(parent);
			}
			ReQueue();
			return true;
		}

		#endregion

		public override bool Equals(object obj)
		{
			SyncObject other = obj as SyncObject;
			if (other == null || other.GetType() != GetType() || string.IsNullOrEmpty(UniqueIdentifier))
				return ReferenceEquals(this, obj);
			return StringsMatch(UniqueIdentifier, other.UniqueIdentifier);
		}

		public override int GetHashCode()
		{
			return string.IsNullOrEmpty(UniqueIdentifier)
				? base.GetHashCode()
				: GetType().GetHashCode() ^ StringComparer.OrdinalIgnoreCase.GetHashCode(UniqueIdentifier);
		}

		public override string ToString()
		{
			return LogName + " " + UniqueIdentifier;
		}
	}
}
