/*
 * Receives restore download callbacks, writes each file's incoming chunks to disk, and reports
 * progress, byte counts and completion through ResponseHandler, with per-file results logged
 * through Reporter. One file is handled at a time: OnFileDownloadStart reports 0 percent, each
 * OnFileDownloadChunk writes through the shared Stream, which the first chunk opens, and
 * OnFileDownloadComplete closes it, logs the outcome and resets the state. The IsWritable flag
 * stops further writes to a file after its first failure. OnClearBrokenDownload closes and deletes
 * a partly written file.
 */
using System;
using System.IO;

using Gardalia.Restore.Interfaces;
using Gardalia.Restore.Model;
using Gardalia.Restore.Objects;

using Gardalia.Restore.Delegates;

using Gardalia.Restore.Utilities;

namespace Gardalia.Mac
{
	/// <summary>
	/// Mac Specific Implementation of IFileProgressCallback
	/// </summary>
	public class RMFileProgress : IFileProgressCallback, IRestoreProgress
	{
		int progressMin;
		int progressMax;

		public RMFileProgress()
		{
		}

		public void Begin()
		{

		}

		public void Begin(int minimum, int maximum)
		{
			// Clears any abort set during an earlier run before a new range begins.
			this.IsAborting = false;
		}

		public void SetRangeComplete(int minimum, int maximum)
		{
		}

		/////////////////////////////////////////////////////
		//
		// ICallback methods
		//
		/////////////////////////////////////////////////////

		private volatile bool _isAborting;
		/// <summary>
		/// The backing field is volatile, so a value set on one thread is seen by other threads
		/// that read this property.
		/// </summary>
		public bool IsAborting
		{
			get
			{
				return _isAborting;
			}
			set
			{
				_isAborting = value;
			}
		}

		bool isPaused;

		public bool IsPaused
		{
			get
			{
				return isPaused;
			}
			private set
			{
				isPaused = value;
			}
		}

		/// <summary>
		/// Only closes the stream; a partly written file stays on disk.
		/// </summary>
		public void End()
		{
			if (Stream != null)
			{
				Stream.Close();
			}

			Stream = null;
		}

		public void SetRangeFile(int minimum, int maximum)
		{
			progressMin = minimum;
			progressMax = maximum;
		}

		public void SetTextFile(string text)
		{
		}

		public void StepToFile(int val)
		{
			// Every response here follows the same order: start, set arguments, execute, then
			// execute-completed.
			ResponseHandler.ResponseStart(ResponseType.eRestoreFileProgressUpdate, 0);

			ResponseHandler.ResponseSetIntArgument("percent", val);

			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void IncrementFile(int val)
		{
		}

		public void SetByteCount(long TotalBytes, long Bytes)
		{
			ResponseHandler.ResponseStart(ResponseType.eRestoreFileStatusUpdate, 0);
			
			ResponseHandler.ResponseSetLongArgument("size", Bytes);
			ResponseHandler.ResponseSetLongArgument("total", TotalBytes);

			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Stream is the open file for the download in progress and is shared by the chunk,
		/// complete and clear callbacks. IsWritable becomes false after the first failure for that
		/// file and is reset when the file completes.
		/// </summary>
		bool AmWriting = false;
		FileStream Stream = null;
		bool IsWritable = true;


		public void OnFileDownloadStart(object sender, FileDownloadChunkEventArgs EventArgs)
		{
			this.StepToFile(0);
		}

		public void OnFileDownloadComplete(object sender, FileDownloadCompleteEventArgs EventArgs)
		{
			if (Stream != null)
			{
				try
				{
					// A close error is logged here and the file is reported as not completed.
					Stream.Close();
				}
				catch (Exception e)
				{
					// A false IsWritable here means a chunk write failure was already logged, so
					// the close failure is not logged a second time.
					if (IsWritable)
					{
						Reporter.AddLogEntry(
							EventArgs.File.ID,
							EventArgs.File.FullName,
							RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"),
							RestoreManager.ReadableExceptionMessage(e),
							0
							);
					}
					IsWritable = false;
				}
			}
			// Cleared even when closing fails, so the next file's first chunk opens a new stream.
			Stream = null;



			// Does not occur more than once to ensure Alerts Count is Accurate
			if (IsWritable)
			{
				if (EventArgs.IsError)
				{
					Reporter.AddLogEntry(
						EventArgs.File.ID,
						EventArgs.File.FullName,
						RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"),
						EventArgs.Message,
						0
						);
				}
				else
				{
					Reporter.AddLogEntry(
						EventArgs.File.ID,
						EventArgs.File.FullName,
						RestoreUI.Localisation.LocalisationManager.GetString("Common_FileRestored"),
						string.Empty,
						EventArgs.TotalFileSize
						);
				}
			}

			ResponseHandler.ResponseStart(ResponseType.eRestoreFileDownloadComplete, 0);

			// Reports 0 if the download itself failed or a local write or close failed. The status
			// text falls back to "Unexpected error" for local failures or when no message is
			// given.
			ResponseHandler.ResponseSetIntArgument("didcomplete", EventArgs.IsError || !IsWritable ? 0 : 1);
			if (EventArgs.IsError || !IsWritable)
			{
				ResponseHandler.ResponseSetArgument(
					"statustext",
					(EventArgs.Message == null || !IsWritable) ? "Unexpected error" : EventArgs.Message
					);
			}

			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();

			// Resets the flag so the next file starts out writable.
			IsWritable = true;
		}

		public void OnFileDownloadChunk(object sender, FileDownloadChunkEventArgs EventArgs)
		{
			// No writing after error
			if (!IsWritable)
			{
				return;
			}

			// Example: a total of 2000 with 500 loaded gives 100.0 / 2000 * 500 = 25 percent. A
			// zero-size file reports 1 and avoids a division by zero.
			this.StepToFile(
				EventArgs.TotalFileSize == 0
					? 1
					: (int)(100.0 / EventArgs.TotalFileSize * EventArgs.TotalBytesLoaded)
				);

			string DirPath = System.IO.Path.GetDirectoryName(EventArgs.File.FullName);
			try
			{
				if (!Directory.Exists(DirPath))
				{
					Directory.CreateDirectory(DirPath);
				}

				// FileMode.Create truncates any existing file. FileShare.None keeps the file
				// locked until the stream is closed.
				if (Stream == null)
				{
					Stream = new FileStream(
						EventArgs.File.FullName,
						System.IO.FileMode.Create,
						System.IO.FileAccess.ReadWrite,
						System.IO.FileShare.None
						);
				}
				// BytesLoaded is the count written from this chunk's buffer, while
				// TotalBytesLoaded is the running total used for the percentage and the byte
				// count.
				Stream.Write(EventArgs.Data, 0, (int)EventArgs.BytesLoaded);
			}
			catch (Exception e)
			{
				Reporter.AddLogEntry(
					EventArgs.File.ID,
					EventArgs.File.FullName,
					RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"),
					RestoreManager.ReadableExceptionMessage(e),
					0
					);

				// Later chunks for this file return early, and the completion callback reports the
				// file as not completed without logging it again.
				IsWritable = false;
			}

			// Sent even when the write just failed.
			this.SetByteCount(EventArgs.TotalFileSize, EventArgs.TotalBytesLoaded);
			
		}


		DateTime TimeThen = DateTime.Now;
		long BytesRead = 0;

		public void OnRestoreEntryRead(object sender, RestoreEntryReadEventArgs e)
		{
			// Not used, we overrode ClearBrokenDownload
		}

		public void OnScanComplete(object sender, ScanCompleteEventArgs e)
		{
			// Not used, we overrode ClearBrokenDownload
		}

		public void OnClearBrokenDownload(object sender, global::Gardalia.Restore.Objects.File file)
		{
			// The partial file is deleted only while a stream is open. Any error from the delete
			// is ignored.
			if (Stream != null)
			{
				Stream.Close();
				Stream = null;

				try
				{
					System.IO.File.Delete(file.FullName);
				}
				catch
				{
				}
			}
		}
	}
}
