// Part of the stand-in for the Gardalia backup server: what a backup session sends - the transfer
// server, file and folder records (details, insert, delete, sub items), the data hash, and the
// upload of file data over data streams, kept per account with each record's data, checksummed.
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
using Gardalia.Synchronisation.DataTransfer;

namespace GardaliaServer
{
	public class BackupService : IDisposable
	{
		/// <summary>
		/// The chunk the client writes to each data stream in turn.
		/// </summary>
		private const int ChunkSize = 524288;

		private readonly object _lock = new object();
		private readonly Dictionary<string, Dictionary<string, Gardalia.Objects.File>> _files = new Dictionary<string, Dictionary<string, Gardalia.Objects.File>>();
		private readonly Dictionary<long, byte[]> _data = new Dictionary<long, byte[]>();
		private readonly Dictionary<long, string> _hashes = new Dictionary<long, string>();
		private readonly Dictionary<long, Upload> _uploads = new Dictionary<long, Upload>();
		private readonly Dictionary<string, DataStream> _streams = new Dictionary<string, DataStream>();
		private readonly TcpListener _dataListener;
		private readonly int _transferPort;
		private readonly Dictionary<string, int> _nasCounts = new Dictionary<string, int>();
		private long _nextDataId = 1000;
		private long _rowVersion = 1;

		private class DataStream
		{
			public readonly MemoryStream Data = new MemoryStream();
			public readonly ManualResetEvent Done = new ManualResetEvent(false);
		}

		private class Upload
		{
			public long DataId;
			public string FileId;
			public string Hash;
			public long Size;
			public List<DataStream> Streams = new List<DataStream>();
			public byte[] Received;
		}

		/// <param name="transferPort">The message port the transfer queues are sent to.</param>
		public BackupService(IPAddress address, int transferPort)
		{
			_transferPort = transferPort;
			_dataListener = new TcpListener(address, 0);
			_dataListener.Start();
			new Thread(() => DataListener.Accept(_dataListener, ReadData)) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Raised with the record when a file's uploaded data has been stored.
		/// </summary>
		public event Action<Gardalia.Objects.File> DataStored;

		public int DataPort
		{
			get { return ((IPEndPoint)_dataListener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// The account's records, live and deleted.
		/// </summary>
		public Gardalia.Objects.File[] Files(string username)
		{
			lock (_lock)
				return Records(username).Values.ToArray();
		}

		/// <summary>
		/// The data stored under a data id, or null.
		/// </summary>
		public byte[] Data(long dataId)
		{
			lock (_lock)
			{
				byte[] data;
				return _data.TryGetValue(dataId, out data) ? data : null;
			}
		}

		private Dictionary<string, Gardalia.Objects.File> Records(string username)
		{
			Dictionary<string, Gardalia.Objects.File> files;
			if (!_files.TryGetValue(username, out files))
				_files[username] = files = new Dictionary<string, Gardalia.Objects.File>(StringComparer.OrdinalIgnoreCase);
			return files;
		}

		private byte[] NextRowVersion()
		{
			byte[] rv = BitConverter.GetBytes(++_rowVersion);
			Array.Reverse(rv);
			return rv;
		}

		/// <summary>
		/// The computers and NAS devices the account has, sent with its settings.
		/// </summary>
		public DeviceCount DeviceCount(AccountRecord account)
		{
			lock (_lock)
			{
				int nas;
				_nasCounts.TryGetValue(account.Username, out nas);
				return new DeviceCount { ClientCount = account.Clients.Count, NasCount = nas };
			}
		}

		/// <summary>
		/// The reply to a backup message, or null for a code this service does not keep.
		/// </summary>
		public Message Handle(AccountRecord account, Message request)
		{
			lock (_lock)
			{
				Dictionary<string, Gardalia.Objects.File> files = Records(account.Username);
				switch (request.Code)
				{
					case MessageCode.NOOP:
						return new Message(MessageCode.NOOP);
					case MessageCode.UpdateClientBackupSize:
						return new Message(MessageCode.Success);
					case MessageCode.UpdateClientNasCount:
						_nasCounts[account.Username] = new IntWrapper(request.Data[0]).Value;
						return new Message(MessageCode.Success);
					case MessageCode.GetTransferServer:
						return new Message(MessageCode.TransferServer, new TransferServer("127.0.0.1", _transferPort));
					case MessageCode.GetServerTime:
						return new Message(MessageCode.ServerTime, new TimeStamp(NextRowVersion(), true));
					case MessageCode.GetFileDetails:
					case MessageCode.GetFileDetailsForceUndelete:
						return FileDetails(files, new FileId(request.Data[0]));
					case MessageCode.InsertFile:
						return Insert(account, files, new Gardalia.Objects.File(request.Data[0]));
					case MessageCode.UpdateFileDetails:
					case MessageCode.UpdateFileDetailsTakeID:
						return Update(files, new Gardalia.Objects.File(request.Data[0]));
					case MessageCode.DeleteFile:
						return Delete(files, new Gardalia.Objects.File(request.Data[0]));
					case MessageCode.GetSubItems:
						var folder = new Gardalia.Objects.File(request.Data[0]);
						return new Message(MessageCode.SubItems, files.Values.Where(f => SameId(f.ParentId, folder.Id) && f.DeletedDate == DateTime.MinValue).Select(f => (ITransmittable)f).ToArray());
					case MessageCode.SetHash:
						return SetHash(files, new UploadDetails(request.Data[0]));
					case MessageCode.GetUploadDetails:
						return UploadDetailsFor(files, new UploadDetails(request.Data[0]));
					case MessageCode.UploadFileDataV2:
						return OpenStreams(new UploadDetails(request.Data[0]), (int)new LongWrapper(request.Data[1]).Value);
					case MessageCode.UploadComplete:
						return UploadComplete();
					case MessageCode.FinalizeFileData:
						return Finalize(files, new DataFinalizer(request.Data[0]));
					default:
						return null;
				}
			}
		}

		internal static bool SameId(string a, string b)
		{
			return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
		}

		private Message FileDetails(Dictionary<string, Gardalia.Objects.File> files, FileId id)
		{
			Gardalia.Objects.File file;
			if (id.Id != null && files.TryGetValue(id.Id, out file))
				return new Message(MessageCode.FileDetails, file);
			return new Message(MessageCode.FileNotFound);
		}

		private Message Insert(AccountRecord account, Dictionary<string, Gardalia.Objects.File> files, Gardalia.Objects.File file)
		{
			bool parentIsComputer = account.Clients.Any(c => SameId(c.UniqueId, file.ParentId)) || SameId(file.ParentId, account.RootId);
			Gardalia.Objects.File parent;
			if (!parentIsComputer && !(files.TryGetValue(file.ParentId, out parent) && parent.DeletedDate == DateTime.MinValue))
				return new Message(MessageCode.ParentNotFound);
			Gardalia.Objects.File existing;
			if (files.TryGetValue(file.Id, out existing) && existing.DeletedDate == DateTime.MinValue)
				return new Message(MessageCode.FileExists, existing);
			file.RowVersion = NextRowVersion();
			file.DeletedDate = DateTime.MinValue;
			file.UpdateTime = DateTime.Now;
			file.DataId = 0;
			files[file.Id] = file;
			return new Message(MessageCode.FileInserted, file);
		}

		private Message Update(Dictionary<string, Gardalia.Objects.File> files, Gardalia.Objects.File file)
		{
			Gardalia.Objects.File existing;
			if (!files.TryGetValue(file.Id, out existing))
				return new Message(MessageCode.FileNotFound);
			existing.Name = file.Name;
			existing.ParentId = file.ParentId;
			existing.Hidden = file.Hidden;
			existing.ReadOnly = file.ReadOnly;
			existing.RowVersion = NextRowVersion();
			existing.UpdateTime = DateTime.Now;
			return new Message(MessageCode.FileDetailsUpdated, existing);
		}

		/// <summary>
		/// Marks the record deleted, and everything below it; the data stays stored.
		/// </summary>
		private Message Delete(Dictionary<string, Gardalia.Objects.File> files, Gardalia.Objects.File file)
		{
			Gardalia.Objects.File existing;
			if (!files.TryGetValue(file.Id, out existing))
				return new Message(MessageCode.FileDeleted, file);
			var pending = new Queue<Gardalia.Objects.File>();
			pending.Enqueue(existing);
			while (pending.Count > 0)
			{
				Gardalia.Objects.File f = pending.Dequeue();
				if (f.DeletedDate == DateTime.MinValue)
				{
					f.DeletedDate = DateTime.Now;
					f.RowVersion = NextRowVersion();
				}
				foreach (Gardalia.Objects.File child in files.Values.Where(c => SameId(c.ParentId, f.Id)))
					pending.Enqueue(child);
			}
			return new Message(MessageCode.FileDeleted, existing);
		}

		/// <summary>
		/// A hash the account already stores reuses its data id; a new one gets a new id.
		/// </summary>
		private Message SetHash(Dictionary<string, Gardalia.Objects.File> files, UploadDetails details)
		{
			Gardalia.Objects.File file;
			if (!files.TryGetValue(details.FileId, out file))
				return new Message(MessageCode.FileNotFound);
			long dataId = _nextDataId++;
			_hashes[dataId] = details.Hash;
			var reply = new UploadDetails(dataId, 0, details.Size, details.Hash, details.FileId, 0, file.Backup);
			return new Message(MessageCode.HashSet, reply, file);
		}

		private Message UploadDetailsFor(Dictionary<string, Gardalia.Objects.File> files, UploadDetails details)
		{
			Gardalia.Objects.File file;
			if (!files.TryGetValue(details.FileId, out file))
				return new Message(MessageCode.FileDeleted);
			// Stored data is never overwritten: a new upload of the file gets a new data id.
			long dataId = details.DataId > 0 && _hashes.ContainsKey(details.DataId) && !_data.ContainsKey(details.DataId) ? details.DataId : _nextDataId++;
			_uploads[dataId] = new Upload { DataId = dataId, FileId = details.FileId, Hash = details.Hash, Size = details.Size };
			var reply = new UploadDetails(dataId, 0, details.Size, details.Hash, details.FileId, 0, file.Backup) { NeedsThumbnail = false };
			return new Message(MessageCode.UploadDetails, reply, file);
		}

		/// <summary>
		/// One data stream per connection the client asks for; each starts with its identifier.
		/// </summary>
		private Message OpenStreams(UploadDetails details, int count)
		{
			Upload upload;
			if (!_uploads.TryGetValue(details.DataId, out upload))
				return new Message(MessageCode.Error);
			upload.Streams.Clear();
			upload.Received = null;
			var connections = new List<ITransmittable>();
			for (int i = 0; i < Math.Max(1, count); i++)
			{
				string id = Guid.NewGuid().ToString("N");
				var stream = new DataStream();
				_streams[id] = stream;
				upload.Streams.Add(stream);
				connections.Add(new ConnectionDetails("127.0.0.1", DataPort, id));
			}
			_current = upload;
			return new Message(MessageCode.DataConnection, connections.ToArray());
		}

		private Upload _current;

		private void ReadData(Socket socket)
		{
			using (var stream = new NetworkStream(socket, true))
			{
				string id = DataListener.ReadIdentifier(stream);
				if (id == null)
					return;
				DataStream target;
				lock (_lock)
				{
					if (!_streams.TryGetValue(id, out target))
						return;
				}
				try
				{
					stream.CopyTo(target.Data);
				}
				catch (IOException)
				{
				}
				target.Done.Set();
			}
		}

		/// <summary>
		/// Puts the chunks back in order (chunk k came on stream k mod n) and answers with their
		/// CRC-32.
		/// </summary>
		private Message UploadComplete()
		{
			Upload upload = _current;
			if (upload == null)
				return new Message(MessageCode.Error);
			Monitor.Exit(_lock);
			try
			{
				foreach (DataStream s in upload.Streams)
					s.Done.WaitOne(30000);
			}
			finally
			{
				Monitor.Enter(_lock);
			}
			var parts = upload.Streams.Select(s => s.Data.ToArray()).ToArray();
			var result = new MemoryStream();
			var offsets = new int[parts.Length];
			for (int chunk = 0; ; chunk++)
			{
				int i = chunk % parts.Length;
				int n = Math.Min(ChunkSize, parts[i].Length - offsets[i]);
				if (n <= 0)
					break;
				result.Write(parts[i], offsets[i], n);
				offsets[i] += n;
			}
			upload.Received = result.ToArray();
			uint running = Crc32Calc.GetCrcValue(Crc32Calc.ChecksumStart(), 0, upload.Received, (uint)upload.Received.Length);
			var reply = new UploadDetails(upload.DataId, upload.Received.Length, upload.Size, upload.Hash, upload.FileId, running, true);
			reply.Checksum = Crc32Calc.GetFinalChecksum(running);
			reply.NeedsThumbnail = false;
			return new Message(MessageCode.UploadComplete, reply, new BoolWrapper(false));
		}

		/// <summary>
		/// Stores the received data for the record when the client says all of it arrived and its
		/// SHA-256 is the hash given.
		/// </summary>
		private Message Finalize(Dictionary<string, Gardalia.Objects.File> files, DataFinalizer finalizer)
		{
			Upload upload;
			Gardalia.Objects.File file;
			if (!_uploads.TryGetValue(finalizer.DataId, out upload) || !files.TryGetValue(finalizer.FileId, out file))
				return new Message(MessageCode.FileDeleted);
			if (finalizer.Complete && upload.Received != null && upload.Received.Length == upload.Size)
			{
				var hash = new HashCalculator();
				hash.UpdateSHA256(upload.Received);
				if (string.Equals(hash.FinishSHA256(), upload.Hash, StringComparison.OrdinalIgnoreCase))
				{
					_data[upload.DataId] = upload.Received;
					file.DataId = upload.DataId;
					file.UpdateTime = DateTime.UtcNow;
					file.Size = upload.Size;
					file.Hash = upload.Hash;
					file.Uploaded = true;
					_uploads.Remove(upload.DataId);
					if (DataStored != null)
						DataStored(file);
				}
			}
			return new Message(MessageCode.FileDataFinalized, file);
		}

		public void Dispose()
		{
			_dataListener.Stop();
		}
	}
}
