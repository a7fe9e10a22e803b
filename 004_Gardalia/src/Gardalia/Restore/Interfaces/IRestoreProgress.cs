/*
 * Receives download, scan, restore-entry and broken-download events during a restore and exposes
 * an abort flag; the alias makes File mean the restore object, not System.IO.File.
 */
using File = Gardalia.Restore.Objects.File;
using Gardalia.Restore.Objects;

namespace Gardalia.Restore.Interfaces
{
	public interface IRestoreProgress
	{
		bool IsAborting { get; }

		void OnFileDownloadStart(object sender, FileDownloadChunkEventArgs e);
		void OnFileDownloadComplete(object sender, FileDownloadCompleteEventArgs e);
		void OnFileDownloadChunk(object sender, FileDownloadChunkEventArgs e);
		void OnScanComplete(object sender, ScanCompleteEventArgs e);
		void OnRestoreEntryRead(object sender, RestoreEntryReadEventArgs e);
		void OnClearBrokenDownload(object sender, File file);
	}
}
