// Part of the stand-in for the Gardalia backup server: what a restore asks - the account (its
// log-in check), the account's computers and each one's backed-up tree, the versions of a file
// (each data BackupService stored for it) and that data, sent from an offset over a data stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace GardaliaServer
{
	public class RestoreService : IDisposable
	{
		/// <summary>
		/// The id a restore lists to get the account's computers.
		/// </summary>
		public const string ComputerList = "11111111111111111111111111111111";

		private readonly object _lock = new object();
		private readonly BackupService _backup;
		private readonly X509Certificate2 _certificate;
		private readonly TcpListener _dataListener;
		private readonly Dictionary<string, List<Gardalia.Objects.File>> _versions = new Dictionary<string, List<Gardalia.Objects.File>>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, Download> _downloads = new Dictionary<string, Download>();

		private class Download
		{
			public byte[] Data;
			public long Position;
		}

		/// <param name="certificate">The TLS certificate for data streams of encrypted connections.</param>
		public RestoreService(IPAddress address, X509Certificate2 certificate, BackupService backup)
		{
			_backup = backup;
			_certificate = certificate;
			_backup.DataStored += OnDataStored;
			_dataListener = new TcpListener(address, 0);
			_dataListener.Start();
			new Thread(() => DataListener.Accept(_dataListener, SendData)) { IsBackground = true }.Start();
		}

		private IPEndPoint DataEndPoint
		{
			get { return (IPEndPoint)_dataListener.LocalEndpoint; }
		}

		/// <summary>
		/// Keeps a copy of the record as it is when a data is stored for it: that version.
		/// </summary>
		private void OnDataStored(Gardalia.Objects.File stored)
		{
			Gardalia.Objects.File file = new Gardalia.Objects.File(stored.Pack());
			lock (_lock)
			{
				List<Gardalia.Objects.File> versions;
				if (!_versions.TryGetValue(file.Id, out versions))
					_versions[file.Id] = versions = new List<Gardalia.Objects.File>();
				versions.Add(file);
			}
		}

		/// <summary>
		/// The reply to a restore message, or null for a code this service does not keep.
		/// </summary>
		public Message Handle(AccountRecord account, Message request)
		{
			switch (request.Code)
			{
				case MessageCode.GetAccount:
					return new Message(MessageCode.Account, new Account
					{
						Id = account.Id, Username = account.Username, FirstName = account.FirstName, LastName = account.LastName,
						SubDomain = account.SubDomain, BrandId = account.BrandId, Type = account.Type, Status = account.Status,
					});
				case MessageCode.GetChildItems:
					bool showDeleted = request.Data.Length > 1 && new BoolWrapper(request.Data[1]).Value;
					return new Message(MessageCode.ChildItems, Children(account, new FileId(request.Data[0]).Id, showDeleted).Select(f => (ITransmittable)f).ToArray());
				case MessageCode.GetFileVersions:
					return new Message(MessageCode.FileVersions, Versions(account, new FileId(request.Data[0]).Id).Select(f => (ITransmittable)f).ToArray());
				case MessageCode.DownloadData:
					return OpenDownload(account, new DownloadData(request.Data[0]));
				default:
					return null;
			}
		}

		/// <summary>
		/// The computers of the account as folders, or the records below a folder.
		/// </summary>
		private IEnumerable<Gardalia.Objects.File> Children(AccountRecord account, string id, bool showDeleted)
		{
			if (BackupService.SameId(id, ComputerList))
			{
				lock (account)
					return account.Clients.Select(c => new Gardalia.Objects.File(c.UniqueId) { ParentId = ComputerList, Name = c.Label, Type = FileType.Folder, Backup = true, Uploaded = true }).ToList();
			}
			return _backup.Files(account.Username)
				.Where(f => BackupService.SameId(f.ParentId, id) && (showDeleted || f.DeletedDate == DateTime.MinValue))
				.OrderBy(f => f.Name, StringComparer.Ordinal);
		}

		/// <summary>
		/// Each data stored for the account's file, newest first; the record's own data is the
		/// newest.
		/// </summary>
		private List<Gardalia.Objects.File> Versions(AccountRecord account, string id)
		{
			Gardalia.Objects.File record = _backup.Files(account.Username).FirstOrDefault(f => BackupService.SameId(f.Id, id));
			var result = new List<Gardalia.Objects.File>();
			if (record == null)
				return result;
			lock (_lock)
			{
				List<Gardalia.Objects.File> versions;
				if (_versions.TryGetValue(id, out versions))
					result.AddRange(versions.Where(v => v.DataId != record.DataId));
			}
			if (record.DataId > 0)
				result.Add(record);
			result.Reverse();
			return result;
		}

		/// <summary>
		/// Data id 0 asks for the newest data. The data is sent from the position asked on a
		/// stream of its own.
		/// </summary>
		private Message OpenDownload(AccountRecord account, DownloadData request)
		{
			Gardalia.Objects.File version = Versions(account, request.FileId).FirstOrDefault(v => request.DataId == 0 || v.DataId == request.DataId);
			byte[] data = version == null ? null : _backup.Data(version.DataId);
			if (data == null)
				return new Message(MessageCode.DataNotFound);
			string id = Guid.NewGuid().ToString("N");
			lock (_lock)
				_downloads[id] = new Download { Data = data, Position = Math.Max(0, Math.Min(request.Position, data.Length)) };
			return new Message(MessageCode.DataConnection, new ConnectionDetails(DataEndPoint.Address.ToString(), DataEndPoint.Port, id));
		}

		/// <summary>
		/// The client names the download, then starts TLS at once when its connection encrypts
		/// transfers; the data follows and the stream is closed.
		/// </summary>
		private void SendData(Socket socket)
		{
			try
			{
				using (var network = new NetworkStream(socket, true))
				{
					string id = DataListener.ReadIdentifier(network);
					if (id == null)
						return;
					Download download;
					lock (_lock)
					{
						if (!_downloads.TryGetValue(id, out download))
							return;
						_downloads.Remove(id);
					}
					Stream stream = network;
					if (socket.Poll(1000000, SelectMode.SelectRead) && socket.Available > 0)
					{
						var tls = new SslStream(network, true);
						tls.AuthenticateAsServer(_certificate);
						stream = tls;
					}
					stream.Write(download.Data, (int)download.Position, download.Data.Length - (int)download.Position);
					stream.Flush();
					if (stream != network)
					{
						((SslStream)stream).ShutdownAsync().Wait();
						stream.Dispose();
					}
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("restore data stream ended: {0}", e.Message);
			}
		}

		public void Dispose()
		{
			_dataListener.Stop();
		}
	}
}
