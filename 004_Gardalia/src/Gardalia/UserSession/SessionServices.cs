using System;
using System.Collections.Generic;
using System.IO;
using Gardalia.Interfaces;
using Gardalia.Objects;
using File = System.IO.File;

namespace Gardalia.UserSession
{
	/// <summary>
	/// Counts the files a backup pass had to skip, by id.
	/// </summary>
	public class SkippedFileManager : ISkippedFileManager
	{
		private readonly Dictionary<string, Tuple<long, BackupSkipType, BackupSkippedFileReason>> _skipped = new Dictionary<string, Tuple<long, BackupSkipType, BackupSkippedFileReason>>();

		public int SkippedFiles
		{
			get { lock (_skipped) return _skipped.Count; }
		}

		public long SkippedFileBytes
		{
			get
			{
				long total = 0;
				lock (_skipped)
					foreach (var item in _skipped.Values)
						total += item.Item1;
				return total;
			}
		}

		public void RegisterFailure(string fileid, long size, BackupSkipType skipType, BackupSkippedFileReason skipReason)
		{
			lock (_skipped)
				_skipped[fileid] = Tuple.Create(size, skipType, skipReason);
		}

		public void RegisterSuccess(string fileid, BackupSkipType skipType)
		{
			lock (_skipped)
			{
				Tuple<long, BackupSkipType, BackupSkippedFileReason> item;
				if (_skipped.TryGetValue(fileid, out item) && item.Item2 == skipType)
					_skipped.Remove(fileid);
			}
		}

		public void ClearAll()
		{
			lock (_skipped)
				_skipped.Clear();
		}

		public void RemoveItem(string fileid)
		{
			lock (_skipped)
				_skipped.Remove(fileid);
		}

		public IEnumerable<Tuple<string, BackupSkippedFileReason>> GetSkippedList()
		{
			var list = new List<Tuple<string, BackupSkippedFileReason>>();
			lock (_skipped)
				foreach (var pair in _skipped)
					list.Add(Tuple.Create(pair.Key, pair.Value.Item3));
			return list;
		}
	}

	/// <summary>
	/// Writes the session's log lines to a file in the cache folder and to the host's log.
	/// </summary>
	public class Logger : ILogger
	{
		private readonly object _lock = new object();
		private StreamWriter _writer;

		public Logger(IConfiguration config)
		{
			string folder = Path.Combine(string.IsNullOrEmpty(config.CacheFolder) ? Path.GetTempPath() : config.CacheFolder, "Logs");
			Directory.CreateDirectory(folder);
			LogPath1 = Path.Combine(folder, "session.log");
			LogPath2 = Path.Combine(folder, "session.2.log");
			LogPath3 = Path.Combine(folder, "session.3.log");
			_writer = new StreamWriter(new FileStream(LogPath1, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
		}

		public string LogPath1 { get; private set; }
		public string LogPath2 { get; private set; }
		public string LogPath3 { get; private set; }

		private void Write(string source, string evt)
		{
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, source, evt);
			lock (_lock)
			{
				if (_writer != null)
					_writer.WriteLine(line);
			}
			Gardalia.Mac.Logging.LogVerbose("{0}", line);
		}

		public void FlushAll()
		{
			lock (_lock)
				if (_writer != null)
					_writer.Flush();
		}

		public void LogEvent(ILogName sender, string evt)
		{
			Write(sender != null ? sender.LogName : "-", evt);
		}

		public void LogEvent2(string evt)
		{
			Write("2", evt);
		}

		public void LogEvent3(string evt)
		{
			Write("3", evt);
		}

		public void LogEvent4(string evt)
		{
			Write("4", evt);
		}

		public void Dispose()
		{
			lock (_lock)
			{
				if (_writer != null)
					_writer.Dispose();
				_writer = null;
			}
		}
	}

	/// <summary>
	/// Keeps downloads in a temporary folder beside the metadata until they are complete, then
	/// moves them to the item's data path.
	/// </summary>
	public class DownloadHandler : IDownloadHandler
	{
		private readonly IUserSession _session;

		public DownloadHandler(IUserSession session)
		{
			_session = session;
		}

		public string LogName
		{
			get { return "DownloadHandler"; }
		}

		private string TempFolder
		{
			get { return Path.Combine(_session.MetadataHandler.BasePath, "$LDTMP$"); }
		}

		public bool CheckMetadataExists(GardaliaFileData fileData, long dataid)
		{
			return _session.MetadataHandler.LoadFileData(fileData.Id) != null;
		}

		public void RetryDownload(GardaliaFileData fileData, long dataid)
		{
			ClearFile(fileData, dataid);
			_session.SynchronisationHandler.QueueForDownload(fileData);
		}

		public void ClearTemporaryFiles(string id)
		{
			if (!Directory.Exists(TempFolder))
				return;
			foreach (string f in Directory.GetFiles(TempFolder, id + "_*"))
				File.Delete(f);
		}

		public void ClearAllTemporaryFiles()
		{
			if (Directory.Exists(TempFolder))
				Directory.Delete(TempFolder, true);
		}

		public string GetTempDownloadPath(GardaliaFileData fileData, long dataid)
		{
			Directory.CreateDirectory(TempFolder);
			return Path.Combine(TempFolder, fileData.Id + "_" + dataid);
		}

		public string GetMetaPathFromTmpPath(string tmpPath)
		{
			return tmpPath + ".part";
		}

		public void GetPartialDetails(GardaliaFileData fileData, long dataid, out ulong partialChecksum, out long position, out byte[] partialHash, out bool Encrypted)
		{
			partialChecksum = 0;
			position = 0;
			partialHash = new byte[0];
			Encrypted = false;
			string meta = GetMetaPathFromTmpPath(GetTempDownloadPath(fileData, dataid));
			if (!File.Exists(meta))
				return;
			using (var br = new BinaryReader(File.OpenRead(meta)))
			{
				partialChecksum = br.ReadUInt64();
				position = br.ReadInt64();
				partialHash = br.ReadBytes(br.ReadInt32());
				Encrypted = br.ReadBoolean();
			}
		}

		public void SetPartialDetails(GardaliaFileData fileData, long dataid, ulong partialCheckum, long position, byte[] partialhash, bool Encrypted)
		{
			using (var bw = new BinaryWriter(File.Create(GetMetaPathFromTmpPath(GetTempDownloadPath(fileData, dataid)))))
			{
				bw.Write(partialCheckum);
				bw.Write(position);
				bw.Write(partialhash.Length);
				bw.Write(partialhash);
				bw.Write(Encrypted);
			}
		}

		public void MoveFileToLive(GardaliaFileData fileData, long dataid)
		{
			MoveFileToLive(fileData, dataid, null);
		}

		public void MoveFileToLive(GardaliaFileData fileData, long dataid, bool? isEncrypted)
		{
			string tmp = GetTempDownloadPath(fileData, dataid);
			_session.MetadataHandler.CreatePathToObject(fileData.FullDataPath);
			File.Copy(tmp, fileData.FullDataPath, true);
			ClearFile(fileData, dataid);
		}

		public void ClearFile(GardaliaFileData fileData, long dataid)
		{
			string tmp = GetTempDownloadPath(fileData, dataid);
			if (File.Exists(tmp))
				File.Delete(tmp);
			string meta = GetMetaPathFromTmpPath(tmp);
			if (File.Exists(meta))
				File.Delete(meta);
		}

		public void ClearTemporaryDecryptionFiles()
		{
		}

		public void ClearTemporaryEncryptionFiles()
		{
		}

		public void ClearTemporaryCryptoFilesForFile(string id)
		{
		}
	}
}
