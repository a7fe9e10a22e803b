using System;
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Restore.Objects;
using Gardalia.SocketClient;
using File = Gardalia.Restore.Objects.File;

namespace Gardalia.Restore.CommsObjects
{
	/// <summary>
	/// Base of the restore's conversations with the server: one request, one reply.
	/// </summary>
	public abstract class RestoreCommsObject : ICommunicationObject
	{
		public event GetAdditionalDataDelegate OnGetAdditionalData;
		public event DetailRetrievedDelegate OnDetailsRetrieved;
		public event SendAdditionalDataDelegate OnSendAdditionalData;
		public event GetPassPhraseDelegate OnGetPassPhrase;
		public event GetInitVectorDelegate OnGetInitVector;
		public event CloseDataPortDelegate OnCloseDataPort;
		public event ResetSocketTimeoutDelegate OnResetTimeout;
		public event UpdateConnectionDetails OnUpdateConnection;

		public abstract Message Message { get; }

		public string UniqueIdentifier { get { return string.Empty; } }

		public string DisplayName { get { return GetType().Name; } }

		public SyncDirection Direction { get { return SyncDirection.Information; } }

		public bool Success { get; protected set; }

		public abstract bool TransmissionComplete(Message msg);

		public void TransmissionFail(FailureReason reason, string message)
		{
			Success = false;
		}

		/// <summary>
		/// Sends a further message in the same conversation and returns its reply.
		/// </summary>
		protected Message GetAdditionalData(Message msg)
		{
			GetAdditionalDataDelegate handler = OnGetAdditionalData;
			return handler != null ? handler(msg) : null;
		}

		protected ThrottledStreamWrapper[] SendAdditionalData(Message msg, ReadMode mode)
		{
			SendAdditionalDataDelegate handler = OnSendAdditionalData;
			return handler != null ? handler(msg, mode) : null;
		}

		protected static File ToRestoreFile(Gardalia.Objects.File f, IUnicodePathTools pathTools)
		{
			return new File(pathTools)
			{
				ID = f.Id,
				ParentID = f.ParentId,
				Name = f.Name,
				Type = (short)(f.Type == FileType.Folder ? Gardalia.Restore.Enumerations.ObjectType.Directory : Gardalia.Restore.Enumerations.ObjectType.File),
				Size = f.Size,
				DataID = f.DataId,
				TimeStamp = f.UpdateTime,
				RowVersion = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(f.RowVersion),
				Deleted = f.DeletedDate != DateTime.MinValue,
				DeletedDate = f.DeletedDate,
				Uploaded = f.Uploaded,
				Hash = f.Hash
			};
		}
	}

	/// <summary>
	/// Asks for the account: the server first asks the socket to log in with the credentials the
	/// connector holds, so the account comes back only for the right password.
	/// </summary>
	public class AuthenticationObject : RestoreCommsObject
	{
		private readonly string _username;
		private readonly string _password;

		public AuthenticationObject(string username, string password)
		{
			_username = username;
			_password = password;
		}

		public bool IsAuthenticated { get; private set; }
		public bool IsAdminUser { get; private set; }

		public override Message Message
		{
			get { return new Message(MessageCode.GetAccount); }
		}

		public override bool TransmissionComplete(Message msg)
		{
			IsAuthenticated = msg.Code == MessageCode.Account && msg.Data.Length > 0
				&& string.Equals(new Account(msg.Data[0]).Username, _username, StringComparison.OrdinalIgnoreCase);
			IsAdminUser = IsAuthenticated && new Account(msg.Data[0]).Type == AccountType.BusinessMaster;
			Success = IsAuthenticated;
			return true;
		}
	}

	public class UserListObject : RestoreCommsObject
	{
		public UserListObject()
		{
			Users = new List<User>();
		}

		public List<User> Users { get; private set; }

		public override Message Message
		{
			get { return new Message(MessageCode.GetLinkedAccounts); }
		}

		public override bool TransmissionComplete(Message msg)
		{
			if (msg.Code == MessageCode.LinkedAccounts)
				foreach (byte[] d in msg.Data)
				{
					LinkedAccount a = new LinkedAccount(d);
					Users.Add(new User { ID = a.Id, Username = a.Username });
				}
			Success = msg.Code == MessageCode.LinkedAccounts;
			return true;
		}
	}

	public class TransferObject : RestoreCommsObject
	{
		public TransferServer Server { get; private set; }

		public override Message Message
		{
			get { return new Message(MessageCode.GetTransferServer); }
		}

		public override bool TransmissionComplete(Message msg)
		{
			Success = msg.Code == MessageCode.TransferServer;
			if (Success)
				Server = new TransferServer(msg.Data[0]);
			return true;
		}
	}

	/// <summary>
	/// Lists the items below a folder (or the computers of the account).
	/// </summary>
	public class FileObject : RestoreCommsObject
	{
		private readonly string _id;
		private readonly bool _showDeleted;
		private readonly IUnicodePathTools _pathTools;

		public FileObject(string id, bool showDeleted, IUnicodePathTools pathTools)
		{
			_id = id;
			_showDeleted = showDeleted;
			_pathTools = pathTools;
			Files = new File(pathTools) { ID = id };
		}

		public File Files { get; private set; }

		public override Message Message
		{
			get { return new Message(MessageCode.GetChildItems, new FileId(_id, true), new BoolWrapper(_showDeleted)); }
		}

		public override bool TransmissionComplete(Message msg)
		{
			Success = msg.Code == MessageCode.ChildItems;
			if (Success)
				foreach (byte[] d in msg.Data)
					Files.Children.Add(ToRestoreFile(new Gardalia.Objects.File(d), _pathTools));
			return true;
		}
	}

	/// <summary>
	/// Lists the stored versions of a file, newest first; the newest has the highest number.
	/// </summary>
	public class VersionObject : RestoreCommsObject
	{
		private readonly string _id;
		private readonly IUnicodePathTools _pathTools;

		public VersionObject(string id, IUnicodePathTools pathTools)
		{
			_id = id;
			_pathTools = pathTools;
			File = new File(pathTools) { ID = id };
		}

		public File File { get; private set; }

		public override Message Message
		{
			get { return new Message(MessageCode.GetFileVersions, new FileId(_id, true)); }
		}

		public override bool TransmissionComplete(Message msg)
		{
			Success = msg.Code == MessageCode.FileVersions;
			if (Success)
				Read(msg, File, _pathTools);
			return true;
		}

		internal static void Read(Message msg, File file, IUnicodePathTools pathTools)
		{
			int version = msg.Data.Length;
			foreach (byte[] d in msg.Data)
			{
				File f = ToRestoreFile(new Gardalia.Objects.File(d), pathTools);
				f.VersionNumber = version--;
				file.Children.Add(f);
			}
		}
	}

	/// <summary>
	/// Asks for a version of a file's data (its data id; 0 means the newest) from an offset: reads
	/// the file's versions for that version's length and hash, then opens the stream the data
	/// comes on.
	/// </summary>
	public class DownloadObject : RestoreCommsObject
	{
		private readonly DownloadData _request;

		public DownloadObject(string fileId, long dataId, long position)
		{
			_request = new DownloadData { FileId = fileId, DataId = dataId, Position = position, PartialHash = new byte[0] };
		}

		public long Length { get; private set; }
		public string Hash { get; private set; }
		public ThrottledStreamWrapper Stream { get; private set; }

		public override Message Message
		{
			get { return new Message(MessageCode.GetFileVersions, new FileId(_request.FileId, true)); }
		}

		public override bool TransmissionComplete(Message msg)
		{
			Success = false;
			if (msg.Code != MessageCode.FileVersions)
				return true;
			File versions = new File(null);
			VersionObject.Read(msg, versions, null);
			File version = versions.Children.Find(v => _request.DataId == 0 || v.DataID == _request.DataId);
			if (version == null)
				return true;
			_request.DataId = version.DataID;
			Length = version.Size;
			Hash = version.Hash ?? string.Empty;
			ThrottledStreamWrapper[] streams = SendAdditionalData(new Message(MessageCode.DownloadData, _request), ReadMode.Read);
			Stream = streams != null && streams.Length > 0 ? streams[0] : null;
			Success = Stream != null;
			return true;
		}
	}
}
