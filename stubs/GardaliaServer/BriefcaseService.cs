// Part of the stand-in for the Gardalia backup server: an account's briefcase - the pre-sync count
// and record stream, file data downloads over data streams, and file comments. The briefcase's
// records are the backup service's records that are not backups; their data is stored here (put
// in place by AddItem) or by the backup service's uploads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Gardalia.Crypto;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace GardaliaServer
{
	public class BriefcaseService : IDisposable
	{
		private readonly object _lock = new object();
		private readonly BackupService _backup;
		private readonly TcpListener _dataListener;
		private readonly string _address;
		private readonly Dictionary<long, byte[]> _data = new Dictionary<long, byte[]>();
		private readonly Dictionary<string, byte[]> _outgoing = new Dictionary<string, byte[]>();
		private readonly List<FileComment> _comments = new List<FileComment>();
		private long _nextDataId = 500000;
		private int _nextCommentId = 1;
		private long _nextShareId = 7000;
		private readonly Dictionary<string, List<AddressBookEntry>> _addressBooks = new Dictionary<string, List<AddressBookEntry>>();
		private readonly Dictionary<long, string> _shareNames = new Dictionary<long, string>();
		private readonly Dictionary<long, AddressBookEntry[]> _shareUsers = new Dictionary<long, AddressBookEntry[]>();
		private readonly Dictionary<string, long> _created = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

		public BriefcaseService(IPAddress address, BackupService backup)
		{
			_backup = backup;
			_address = address.ToString();
			_dataListener = new TcpListener(address, 0);
			_dataListener.Start();
			new Thread(() => DataListener.Accept(_dataListener, WriteData)) { IsBackground = true }.Start();
		}

		public int DataPort
		{
			get { return ((IPEndPoint)_dataListener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// Puts an item in the account's briefcase as another client would: a folder when data is
		/// null, else a file with that data.
		/// </summary>
		public Gardalia.Objects.File AddItem(AccountRecord account, string parentId, string name, byte[] data)
		{
			var file = new Gardalia.Objects.File(Guid.NewGuid().ToString("N"))
			{
				ParentId = parentId ?? account.RootId,
				Name = name,
				Type = data == null ? FileType.Folder : FileType.File,
				RootId = account.RootId,
				CreationTime = DateTime.Now,
			};
			Message reply = _backup.Handle(account, new Message(MessageCode.InsertFile, file));
			if (reply.Code != MessageCode.FileInserted)
				throw new InvalidOperationException("insert: " + reply.Code);
			Gardalia.Objects.File stored = Record(account, file.Id);
			if (data != null)
			{
				lock (_lock)
				{
					stored.DataId = _nextDataId++;
					_data[stored.DataId] = data;
				}
				var hash = new HashCalculator();
				hash.UpdateSHA256(data);
				stored.Hash = hash.FinishSHA256();
				stored.Size = data.Length;
				stored.Uploaded = true;
			}
			return stored;
		}

		/// <summary>
		/// The account's live briefcase records.
		/// </summary>
		public Gardalia.Objects.File[] Items(AccountRecord account)
		{
			return _backup.Files(account.Username).Where(f => !f.Backup && f.DeletedDate == DateTime.MinValue).ToArray();
		}

		public Gardalia.Objects.File Record(AccountRecord account, string id)
		{
			return _backup.Files(account.Username).FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The data stored under a data id, here or by an upload.
		/// </summary>
		public byte[] Data(long dataId)
		{
			lock (_lock)
			{
				byte[] data;
				if (_data.TryGetValue(dataId, out data))
					return data;
			}
			return _backup.Data(dataId);
		}

		/// <summary>
		/// The reply to a briefcase message, or null for a code this service does not keep.
		/// </summary>
		public Message Handle(AccountRecord account, Message request)
		{
			switch (request.Code)
			{
				case MessageCode.GetPreSyncCount:
					return new Message(MessageCode.PreSyncCount, new LongWrapper(Items(account).Length));
				case MessageCode.GetPreSyncStream:
					return Stream(PreSyncStream(account));
				case MessageCode.DownloadData:
					// Only a briefcase file's data; a backup file's is the restore's to send.
					var download = new DownloadData(request.Data[0]);
					Gardalia.Objects.File record = Record(account, download.FileId);
					if (record == null || record.Backup)
						return null;
					byte[] data = Data(download.DataId);
					return data == null ? new Message(MessageCode.DataNotFound) : Stream(data);
				case MessageCode.GetChangedFiles:
					// Asked with the server time too, it is the first list of a round: the items
					// created since; asked with the bound alone, the items changed since.
					return Changes(account, request, request.Data.Length > 1 ? MessageCode.CreatedFiles : MessageCode.ChangedFiles);
				case MessageCode.GetDeletedFiles:
					return Changes(account, request, MessageCode.DeletedFiles);
				case MessageCode.CreateShare:
					return CreateShares(account, request.Data.Select(d => new ShareInfo(d)).ToArray());
				case MessageCode.CreateBusinessShare:
					return CreateBusinessShare(account, new ShareInfo(request.Data[0]), request.Data.Skip(1).Select(d => new AddressBookEntry(d)).ToArray());
				case MessageCode.GetShareDetails:
					lock (_lock)
						return new Message(MessageCode.ShareDetails, request.Data.Select(d => Details(account, new SharedFile(d).FileID)).Where(d => d != null).ToArray());
				case MessageCode.GetBusinessShareDetails:
					return BusinessShareDetails(account, new SharedFile(request.Data[0]));
				case MessageCode.DeleteShare:
					return DeleteShares(account, request.Data.Select(d => new SharedFile(d)).ToArray());
				case MessageCode.GetAddressBook:
					lock (_lock)
						return new Message(MessageCode.AddressBook, AddressBook(account).ToArray());
				case MessageCode.FileAddComment:
					return AddComment(account, new FileComment(request.Data[0]));
				case MessageCode.FileGetComments:
					string fileId = new FileComment(request.Data[0]).FileId;
					lock (_lock)
					{
						FileComment[] found = _comments.Where(c => c.FileId == fileId).ToArray();
						return new Message(found.Length == 0 ? MessageCode.NoFileComments : MessageCode.GotFileComments, found);
					}
				case MessageCode.FileDeleteComment:
					var removed = new FileComment(request.Data[0]);
					lock (_lock)
						return new Message(_comments.RemoveAll(c => c.Id == removed.Id && c.FileId == removed.FileId) > 0 ? MessageCode.Success : MessageCode.Error);
				default:
					return null;
			}
		}

		private static long Version(byte[] rowVersion)
		{
			if (rowVersion == null || rowVersion.Length != 8)
				return 0;
			byte[] b = (byte[])rowVersion.Clone();
			Array.Reverse(b);
			return BitConverter.ToInt64(b, 0);
		}

		/// <summary>
		/// The briefcase items created, changed or deleted after the time stamp given; an item's
		/// creation is the first version this service saw of it.
		/// </summary>
		private Message Changes(AccountRecord account, Message request, MessageCode code)
		{
			long since = Version(new TimeStamp(request.Data[0]).Index);
			var found = new List<ITransmittable>();
			foreach (Gardalia.Objects.File f in _backup.Files(account.Username).Where(f => !f.Backup))
			{
				long version = Version(f.RowVersion), created;
				lock (_lock)
				{
					if (!_created.TryGetValue(f.Id, out created))
						_created[f.Id] = created = version;
				}
				bool deleted = f.DeletedDate != DateTime.MinValue;
				bool match = code == MessageCode.DeletedFiles ? deleted && version > since
					: code == MessageCode.CreatedFiles ? !deleted && created > since
					: !deleted && version > since && created <= since;
				if (match)
					found.Add(new FileId(f.Id, false) { Type = f.Type });
			}
			return new Message(code, found.ToArray());
		}

		private List<AddressBookEntry> AddressBook(AccountRecord account)
		{
			List<AddressBookEntry> book;
			if (!_addressBooks.TryGetValue(account.Username, out book))
				_addressBooks[account.Username] = book = new List<AddressBookEntry>();
			return book;
		}

		private void Remember(AccountRecord account, IEnumerable<AddressBookEntry> entries)
		{
			List<AddressBookEntry> book = AddressBook(account);
			foreach (AddressBookEntry entry in entries)
				if (!book.Any(e => string.Equals(e.EmailAddress, entry.EmailAddress, StringComparison.OrdinalIgnoreCase)))
					book.Add(entry);
		}

		/// <summary>
		/// Shares each file that is in the briefcase; the reply counts the shares and the files
		/// that could not be shared, then lists the shares.
		/// </summary>
		private Message CreateShares(AccountRecord account, ShareInfo[] infos)
		{
			var shares = new List<ITransmittable>();
			int failed = 0;
			lock (_lock)
			{
				foreach (ShareInfo info in infos)
				{
					Gardalia.Objects.File file = Record(account, info.FileId);
					if (file == null || file.DeletedDate != DateTime.MinValue)
					{
						failed++;
						continue;
					}
					if (file.ShareId == 0)
						file.ShareId = _nextShareId++;
					file.ShareType = info.ShareType;
					AddressBookEntry[] users = (info.Addresses ?? new string[0]).Select(a => new AddressBookEntry(string.Empty, string.Empty, a)).ToArray();
					_shareUsers[file.ShareId] = users;
					if (info.StoreAddresses && info.Addresses != null)
						Remember(account, users);
					shares.Add(new SharedFile { FileID = file.Id, ShareID = file.ShareId, ShareType = file.ShareType, DeletedDate = DateTime.MinValue });
				}
			}
			shares.Insert(0, new CreateShareResponse { ShareCount = shares.Count, FailedFiles = failed });
			return new Message(MessageCode.ShareCreated, shares.ToArray());
		}

		/// <summary>
		/// A named share of one item for the users given, who join the address book; a second
		/// business share of the item answers with the one it has.
		/// </summary>
		private Message CreateBusinessShare(AccountRecord account, ShareInfo info, AddressBookEntry[] users)
		{
			lock (_lock)
			{
				Gardalia.Objects.File file = Record(account, info.FileId);
				if (file == null || file.DeletedDate != DateTime.MinValue)
					return new Message(MessageCode.Error);
				bool exists = file.ShareId != 0 && file.ShareType == info.ShareType;
				if (!exists)
				{
					file.ShareId = _nextShareId++;
					file.ShareType = info.ShareType;
					_shareNames[file.ShareId] = info.ShareName;
					_shareUsers[file.ShareId] = users;
				}
				Remember(account, users);
				string name;
				_shareNames.TryGetValue(file.ShareId, out name);
				var details = new ShareDetails(file.Id) { ShareID = file.ShareId, ShareType = file.ShareType, ShareName = name, Addresses = users.Select(u => u.EmailAddress).ToArray() };
				if (exists)
					return new Message(MessageCode.ShareExists, details);
				var reply = new List<ITransmittable> { details };
				reply.AddRange(users.Select(u => (ITransmittable)new Account { Username = u.EmailAddress, FirstName = u.FirstName, LastName = u.LastName }));
				return new Message(MessageCode.ShareCreated, reply.ToArray());
			}
		}

		/// <summary>
		/// The share of an item: its id, type, name and addresses; an item that is not shared
		/// itself but lies in a shared folder is shared by inheritance.
		/// </summary>
		private ShareDetails Details(AccountRecord account, string fileId)
		{
			Gardalia.Objects.File file = Record(account, fileId);
			if (file == null)
				return null;
			string name;
			AddressBookEntry[] users;
			_shareNames.TryGetValue(file.ShareId, out name);
			_shareUsers.TryGetValue(file.ShareId, out users);
			var details = new ShareDetails(file.Id) { ShareID = file.ShareId, ShareType = file.ShareType, ShareName = name, Addresses = (users ?? new AddressBookEntry[0]).Select(u => u.EmailAddress).ToArray() };
			for (Gardalia.Objects.File parent = Record(account, file.ParentId); details.ShareType == ShareType.None && parent != null; parent = Record(account, parent.ParentId))
				if (parent.ShareId != 0)
					details.ShareType = ShareType.Inherited;
			return details;
		}

		/// <summary>
		/// A business share's details followed by the accounts it is shared with.
		/// </summary>
		private Message BusinessShareDetails(AccountRecord account, SharedFile share)
		{
			lock (_lock)
			{
				ShareDetails details = Details(account, share.FileID);
				if (details == null)
					return new Message(MessageCode.Error);
				AddressBookEntry[] users;
				_shareUsers.TryGetValue(details.ShareID, out users);
				var reply = new List<ITransmittable> { details };
				reply.AddRange((users ?? new AddressBookEntry[0]).Select(u => (ITransmittable)new Account { Username = u.EmailAddress, FirstName = u.FirstName, LastName = u.LastName }));
				return new Message(MessageCode.ShareDetails, reply.ToArray());
			}
		}

		private Message DeleteShares(AccountRecord account, SharedFile[] shares)
		{
			var reply = new List<ITransmittable>();
			lock (_lock)
			{
				foreach (SharedFile share in shares)
				{
					Gardalia.Objects.File file = Record(account, share.FileID);
					if (file == null)
						continue;
					file.ShareId = 0;
					file.ShareType = ShareType.None;
					reply.Add(new SharedFile { FileID = file.Id, ShareID = share.ShareID, ShareType = ShareType.None, DeletedDate = DateTime.Now });
				}
			}
			return new Message(MessageCode.ShareDeleted, reply.ToArray());
		}

		private Message AddComment(AccountRecord account, FileComment comment)
		{
			if (Record(account, comment.FileId) == null)
				return new Message(MessageCode.Error);
			lock (_lock)
			{
				comment.Id = _nextCommentId++;
				comment.CommentDate = DateTime.Now;
				comment.CommentorName = (account.FirstName + " " + account.LastName).Trim();
				_comments.Add(comment);
			}
			return new Message(MessageCode.Success, comment);
		}

		/// <summary>
		/// The records as [int16 length][record], every folder before any file, parents first.
		/// </summary>
		private byte[] PreSyncStream(AccountRecord account)
		{
			Gardalia.Objects.File[] items = Items(account);
			var byId = items.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);
			Func<Gardalia.Objects.File, int> depth = f =>
			{
				int d = 0;
				Gardalia.Objects.File p;
				for (string parent = f.ParentId; parent != null && byId.TryGetValue(parent, out p) && d < 1000; parent = p.ParentId)
					d++;
				return d;
			};
			var output = new MemoryStream();
			foreach (Gardalia.Objects.File f in items.OrderBy(f => f.Type == FileType.Folder ? 0 : 1).ThenBy(depth))
			{
				byte[] record = f.Pack();
				output.Write(BitConverter.GetBytes((short)record.Length), 0, 2);
				output.Write(record, 0, record.Length);
			}
			return output.ToArray();
		}

		/// <summary>
		/// One data stream that carries the bytes to the client who connects with its identifier.
		/// </summary>
		private Message Stream(byte[] data)
		{
			string id = Guid.NewGuid().ToString("N");
			lock (_lock)
				_outgoing[id] = data;
			return new Message(MessageCode.DataConnection, new ConnectionDetails(_address, DataPort, id));
		}

		private void WriteData(Socket socket)
		{
			using (var stream = new NetworkStream(socket, true))
			{
				string id = DataListener.ReadIdentifier(stream);
				if (id == null)
					return;
				byte[] data;
				lock (_lock)
				{
					if (!_outgoing.TryGetValue(id, out data))
						return;
					_outgoing.Remove(id);
				}
				try
				{
					stream.Write(data, 0, data.Length);
				}
				catch (IOException)
				{
				}
			}
		}

		public void Dispose()
		{
			_dataListener.Stop();
		}
	}
}
