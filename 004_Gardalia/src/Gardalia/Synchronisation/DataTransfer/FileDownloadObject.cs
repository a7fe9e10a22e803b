using System;
using System.IO;
using Gardalia.Crypto;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.P2P;
using Gardalia.SocketClient;
using File = Gardalia.Objects.File;

namespace Gardalia.Synchronisation.DataTransfer
{
	/// <summary>
	/// Downloads the data of one file: asks for the file's details, then reads the data over a
	/// data stream into the temporary download path, checks its hash and moves it live.
	/// </summary>
	public class FileDownloadObject : DataTransfer
	{
		private readonly GardaliaFileData _filedata;
		private Message _message;

		public FileDownloadObject(IUserSession session, GardaliaFileData fileData)
			: base(session, fileData.Id)
		{
			_filedata = fileData;
			_totalsize = fileData.Size;
			IsBackup = fileData.Backup;
			_message = new Message(MessageCode.GetFileDetails, new FileId(fileData.Id, fileData.Backup));
		}

		public override string Path
		{
			get { return _filedata.Path ?? _filedata.FileName; }
		}

		public override SyncDirection Direction
		{
			get { return SyncDirection.Down; }
		}

		public override string DisplayName
		{
			get { return string.Format(GetResourceString("FileDownloadObject_Downloading"), _filedata.FileName); }
		}

		public override string LogName
		{
			get { return "FileDownloadObject"; }
		}

		public override Message Message
		{
			get { return _message; }
		}

		public override bool TransmissionComplete(Message msg)
		{
			switch (msg.Code)
			{
				case MessageCode.FileDetails:
					File server = new File(msg.Data[0]);
					DetailsRetrieved();
					return Download(server);
				case MessageCode.FileNotFound:
					LogEvent("File {0} not found on the server", _filedata.Id);
					OnFinished(false, TransferFailedReason.FileDeleted);
					return true;
				default:
					LogEvent("Unexpected reply {0}", msg.Code);
					OnFinished(false, TransferFailedReason.Unknown);
					return true;
			}
		}

		private bool Download(File server)
		{
			if (!IsBackup && _usersession.Config.EnableP2P && FromPeer(server))
				return true;
			IDownloadHandler handler = _usersession.DownloadHandler;
			string tmp = handler.GetTempDownloadPath(_filedata, server.DataId);
			_totalsize = server.Size;
			OnStarted();
			DownloadData request = new DownloadData { FileId = _filedata.Id, DataId = server.DataId, PartialHash = new byte[0] };
			ThrottledStreamWrapper[] streams = SendAdditionalData(new Message(MessageCode.DownloadData, request), ReadMode.Read);
			if (streams == null || streams.Length == 0)
			{
				OnFinished(false, TransferFailedReason.Connection);
				return true;
			}
			HashCalculator hash = new HashCalculator();
			byte[] buffer = new byte[65536];
			long position = 0;
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(tmp));
			using (FileStream output = new FileStream(tmp, FileMode.Create, FileAccess.Write))
			{
				int read;
				while (position < server.Size && !Aborted && (read = streams[0].Read(buffer, 0, buffer.Length)) > 0)
				{
					output.Write(buffer, 0, read);
					hash.UpdateSHA256(buffer, 0, read);
					position += read;
					OnProgress(position, 0);
				}
			}
			CloseDataPort();
			if (Aborted || position != server.Size || (server.Hash != null && !StringsMatch(server.Hash, hash.FinishSHA256())))
			{
				LogEvent("Download of {0} incomplete or damaged", _filedata.Id);
				handler.ClearFile(_filedata, server.DataId);
				OnFinished(false, Aborted ? TransferFailedReason.AbortUser : TransferFailedReason.Unknown);
				return true;
			}
			handler.MoveFileToLive(_filedata, server.DataId);
			_usersession.MetadataHandler.SetDownloadState(_filedata.Id, false, false, server.DataId);
			OnFinished(true, TransferFailedReason.None);
			return true;
		}

		/// <summary>
		/// Hands the download to the LAN transfers when a peer answers that it holds the same data.
		/// </summary>
		private bool FromPeer(File server)
		{
			var details = new DownloadDetails { FileId = _filedata.Id, DataId = server.DataId, Hash = server.Hash, Size = server.Size };
			P2PResponse answer = _synchronisationHandler.SendP2PToAll(MessageCode.RequestDataInfo, details);
			if (answer == null || !_synchronisationHandler.QueueP2PTransfer(new P2PDownload(_usersession, answer.Peer, new DownloadDetails(answer.Data[0]), _filedata), false))
				return false;
			LogEvent("Download of {0} handed to {1}", _filedata.Id, answer.Peer.Label);
			OnFinished(false, TransferFailedReason.TransferQueued);
			return true;
		}
	}
}
