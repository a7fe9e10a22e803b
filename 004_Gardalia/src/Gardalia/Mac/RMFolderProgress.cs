using System;
using System.IO;
using System.Threading;
using Gardalia.Restore.Objects;
using Gardalia.Restore.Interfaces;
using Gardalia.Restore.Exceptions.RestoreManagement;

namespace Gardalia.Mac
{
	/// <summary>
	/// Holds the progress of restoring an entire folder.
	/// </summary>
	public class RMFolderProgress : IFolderProgressCallback, IFileProgressCallback, IRestoreProgress
	{
		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		public RMFolderProgress()
		{
			// The event starts unsignalled so the chunk handler blocks on a write error until
			// HandleFileError supplies the user's answer.
			ErrorResetEvent = new ManualResetEvent(false);
		}

		#endregion Constructor

		#region Properties

		/// <summary>
		/// The Gardalia ID of the folder being downloaded.
		/// </summary>
		public string GardaliaFolderID { get; set; }

		/// <summary>
		/// Gets or sets the longest filepath accounted for in the download so far.
		/// </summary>
		public int LongestPath { get; set; }

		/// <summary>
		/// Gets or sets whether or not to prompt the user when file system errors occur.
		/// </summary>
		public bool PromptOnFileSystemErrors
		{
			get { return this.cyclePromptOnFileSystemErrors; }
			set
			{
				this.cyclePromptOnFileSystemErrors = value;
			}
		}
		/// <summary>
		/// Off by default, so write errors are logged as not restored without asking the user.
		/// </summary>
		private bool cyclePromptOnFileSystemErrors = false;

		/// <summary>
		/// Original path. Used in case user changes it later to recalculate progress.
		/// </summary>
		public string OriginalPath { get; set; }

		/// <summary>
		/// Default path. Used in case user changes it back to recalculate progress.
		/// </summary>
		public string DefaultPath { get; set; }

		/// <summary>
		/// Gets or sets the target restore path.
		/// </summary>
		public string TargetRestorePath { get; set; }

		#endregion Properties

		#region IProgress

		/// <summary>
		/// Never read or written in the code shown here.
		/// </summary>
		private bool AmWriting = false;
		/// <summary>
		/// Cleared when the current file cannot be written, so later chunks of that file are
		/// dropped; OnFileDownloadComplete sets it again for the next file.
		/// </summary>
		private bool IsWritable = true;

		/// <summary>
		/// Set once at construction and never reset, so speed is averaged over the whole restore,
		/// not per file.
		/// </summary>
		private DateTime TimeThen = DateTime.Now;
		private long BytesRead = 0;
		private int FilesFound = 0;
		/// <summary>
		/// One-based because it is shown as "file N of M" and is advanced only in
		/// OnFileDownloadComplete.
		/// </summary>
		private int CurrentFile = 1;

		private int progressMin;
		private int progressMax;

		private ManualResetEvent ErrorResetEvent;
		private DialogResult ErrorResult;

		/// <summary>
		/// One stream is shared across calls and holds the file currently being written; it is
		/// created on the first chunk and closed on completion, on a broken download or at End.
		/// </summary>
		private FileStream Stream = null;

		/// <summary>
		/// Begin the progress.
		/// </summary>
		public void Begin()
		{
			Logging.LogNormal("RMFolderProgress Begin");
		}

		/// <summary>
		/// Begin the progress, with a minimum and maximum value.
		/// </summary>
		/// <param name="minimum">The minimum value.</param>
		/// <param name="maximum">The maximum value.</param>
		public void Begin(int minimum, int maximum)
		{
			Logging.LogNormal("RMFolderProgress Begin {0} {1}", minimum, maximum);
		}

		/// <summary>
		/// Sets the name of the file being currently restored.
		/// </summary>
		/// <param name="File">The name of the file being currently restored.</param>
		public void SetCurrentFile(string File)
		{
			Logging.LogVerbose("RMFolderProgress SetCurrentFile \"{0}\"", File);

			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderCurrentFile);
			ResponseHandler.ResponseSetArgument("filename", File);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Sets the progress by byte.
		/// </summary>
		/// <param name="TotalBytes">Total number of bytes.</param>
		/// <param name="Bytes">The number of bytes read.</param>
		public void SetByteCount(long TotalBytes, long Bytes)
		{
			// Work out the speed
			TimeSpan span = (DateTime.Now - TimeThen);

			// With zero of zero a zero speed is sent directly, without computing a rate over an
			// elapsed time that may be zero.
			if (TotalBytes == 0 && Bytes == 0)
			{
				Logging.LogDetail("RMFolderProgress SetByteCount 0 of 0 (0 Kbps)");

				ResponseHandler.ResponseStart(ResponseType.eRestoreFolderStatusUpdate);
				ResponseHandler.ResponseSetLongArgument("size", Bytes);
				ResponseHandler.ResponseSetLongArgument("total", TotalBytes);
				ResponseHandler.ResponseSetLongArgument("speed", 0);
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
			else
			{
				double KBytesPerSecond = 0;
				if (span.TotalSeconds != 0)
				{
					// Bytes / 1024 is integer division, so partial kilobytes are dropped before
					// the rate is worked out. For example, 2,048,000 bytes over 10 seconds gives
					// 2000 / 10 * 8 = 1600, which is kilobits per second.
					KBytesPerSecond = (Bytes / 1024) / span.TotalSeconds * 8;
				}

				Logging.LogDetail("RMFolderProgress SetByteCount {0} {1} {2}", TotalBytes, Bytes, KBytesPerSecond);

				ResponseHandler.ResponseStart(ResponseType.eRestoreFolderStatusUpdate);
				ResponseHandler.ResponseSetLongArgument("size", Bytes);
				ResponseHandler.ResponseSetLongArgument("total", TotalBytes);
				ResponseHandler.ResponseSetLongArgument("speed", (long)KBytesPerSecond);
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
		}

		/// <summary>
		/// Sets the name of the directory the file is being saved to.
		/// </summary>
		/// <param name="Directory">The name of the directory the file is being saved to.</param>
		public void SetSavingTo(string Directory)
		{
			Logging.LogDetail("RMFolderProgress SetSavingTo \"{0}\"", Directory);

			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderSavingTo);
			ResponseHandler.ResponseSetArgument("destination", Directory);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Sets the range of the current file's restore progression.
		/// </summary>
		/// <param name="minimum">Minimum value (usually 0).</param>
		/// <param name="maximum">Maximum value (usually 100).</param>
		public void SetRangeFile(int minimum, int maximum)
		{
			progressMin = minimum;
			progressMax = maximum;
			Logging.LogDetail("RMFolderProgress SetRangeFile Begin {0} {1}", minimum, maximum);

			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderRangeFile);
			ResponseHandler.ResponseSetIntArgument("min", minimum);
			ResponseHandler.ResponseSetIntArgument("max", maximum);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Sets the status text.
		/// </summary>
		/// <param name="text">The status text.</param>
		public void SetStatusText(string text)
		{
			Logging.LogVerbose("RMFolderProgress SetStatusText \"{0}\"", text);

			// Status text is sent as the current-file message, so it shows in the same place as
			// the file name.
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderCurrentFile);
			ResponseHandler.ResponseSetArgument("filename", text);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Sets the status text for the current file number and total files.
		/// </summary>
		/// <param name="current">Current file.</param>
		/// <param name="total">Total files.</param>
		public void SetFileCountText(int current, int total)
		{
			Logging.LogDetail("RMFolderProgress SetFileCountText {0} of {1}", current, total);

			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderFileCountText);
			ResponseHandler.ResponseSetLongArgument("count", current);
			ResponseHandler.ResponseSetLongArgument("total", total);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Increments the file restore progress indicator.
		/// </summary>
		/// <param name="val">Amount to increment by.</param>
		public void IncrementFile(int val)
		{
		}

		/// <summary>
		/// Increments the file restore progress indicator to the specified value.
		/// </summary>
		/// <param name="val"></param>
		public void StepToFile(int val)
		{
			Logging.LogDetail("RMFolderProgress StepToFile {0}", val);

			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderStepToFile);
			ResponseHandler.ResponseSetIntArgument("percent", val);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Sets the range of the overall restore progression.
		/// </summary>
		/// <param name="minimum">Minimum value (usually 0).</param>
		/// <param name="maximum">Maximum value (usually 100).</param>
		public void SetRangeComplete(int minimum, int maximum)
		{
			Logging.LogDetail("RMFolderProgress SetRangeComplete Begin {0} {1}", minimum, maximum);

			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderRangeComplete);
			ResponseHandler.ResponseSetIntArgument("min", minimum);
			ResponseHandler.ResponseSetIntArgument("max", maximum);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Increments the overall restore progress indicator.
		/// </summary>
		/// <param name="val">Amount to increment by.</param>
		public void IncrementComplete(int val)
		{
			Logging.LogDetail("RMFolderProgress IncrementComplete {0}", val);

			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderIncrementComplete);
			ResponseHandler.ResponseSetIntArgument("val", val);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Increments the overall restore progress indicator to the specified value.
		/// </summary>
		/// <param name="val"></param>
		public void StepToComplete(int val)
		{
			Logging.LogDetail("RMFolderProgress StepToComplete {0}", val);

			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderStepToComplete);
			ResponseHandler.ResponseSetIntArgument("val", val);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Sets the text of the restoration progress indicator.
		/// </summary>
		/// <param name="text">The text of the restore progress.</param>
		public void SetTextFile(string text)
		{
			Logging.LogDetail("SetTextFile {0}", text);
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="RMFolderProgress"/> is aborting.
		/// </summary>
		/// <value>
		/// <c>true</c> if stopped; otherwise, <c>false</c>.
		/// </value>
		public bool IsAborting
		{
			get
			{
				// The backing field is volatile so that a change made on another thread is seen by
				// the restore loop.
				return this._isAborting;
			}
			set
			{
				Logging.LogDetail("RMFolderProgress Aborting");
				this._isAborting = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="RMFolderProgress"/> is paused.
		/// </summary>
		/// <value>
		/// <c>true</c> if paused; otherwise, <c>false</c>.
		/// </value>
		public bool IsPaused { get; private set; }

		/// <summary>
		/// Volatile used to control whether the folder download should abort.
		/// </summary>
		private volatile bool _isAborting;

		/// <summary>
		/// Ends this restore.
		/// </summary>
		public void End()
		{
			Logging.LogDetail("RMFolderProgress End");

			ResponseHandler.ResponseStart(ResponseType.eRestoreHasFinished);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();

			// End releases any stream still open, for example when the restore stops partway
			// through a file.
			if (Stream != null)
			{
				Stream.Close();
			}
			Stream = null;
		}

		#endregion IProgress

		#region IFolderProgressCallback

		/// <summary>
		/// Set when the user chooses Abort on an error prompt; no further prompts appear for the
		/// rest of this restore.
		/// </summary>
		private bool SkipAllErrors = false;

		/// <summary>
		/// Handles the Session_RestoreEntryRead event.
		/// </summary>
		/// <param name="sender">This event's sender.</param>
		/// <param name="EventArgs">The event-arguments.</param>
		public void OnRestoreEntryRead(object sender, RestoreEntryReadEventArgs EventArgs)
		{
			Logging.LogDetail("RMFolderProgress Session_RestoreEntryRead");

			// Counts total number of files so we can show progress indicator
			if (EventArgs.Type == (short)FileType.eFile)
			{
				this.FilesFound++;
			}

			// Update status text - this being the number of files found.
			SetStatusText(String.Format("Scanning restore entries: {0}, found {1} files.", EventArgs.Name, this.FilesFound));

			// Tracks the longest entry name seen during the scan, measured in characters.
			if (EventArgs.Name.Length > this.LongestPath)
			{
				this.LongestPath = EventArgs.Name.Length;
			}
		}

		/// <summary>
		/// Handles the Session_ScanComplete event.
		/// </summary>
		/// <param name="sender">This event's sender.</param>
		/// <param name="e">The event-arguments.</param>
		public void OnScanComplete(object sender, ScanCompleteEventArgs e)
		{
			Logging.LogNormal("RMFolderProgress Session_ScanComplete");

			// Update forms
			SetStatusText(String.Empty);
		}

		/// <summary>
		/// Called when the download of a file begins.
		/// </summary>
		/// <param name="sender">Ignored.</param>
		/// <param name="EventArgs">Information on the event.</param>
		public void OnFileDownloadStart(object sender, FileDownloadChunkEventArgs EventArgs)
		{
			// FilesFound is complete here only if the scan events all arrived before downloads
			// started.
			SetFileCountText(this.CurrentFile, this.FilesFound);

			string name = Path.GetFileName(EventArgs.File.FullName);
			string dest = Path.GetDirectoryName(EventArgs.File.FullName);
			this.SetSavingTo(dest);

			this.SetCurrentFile(name);

			this.SetByteCount(EventArgs.TotalFileSize, EventArgs.TotalBytesLoaded);
			this.StepToFile(0);
		}

		/// <summary>
		/// The first of this object's members to be called.
		/// Responsible for handling bytes as they are received from 
		/// the Gardalia.
		/// </summary>
		/// <param name="sender">Ignored.</param>
		/// <param name="EventArgs">Information on the event.</param>
		public void OnFileDownloadChunk(object sender, FileDownloadChunkEventArgs EventArgs)
		{
			Logging.LogDetail("RMFolderProgress Session_FileDownloadChunk {0}", EventArgs.File.FullName);

			// After a write failure the rest of this file's chunks are ignored, so no partial
			// writes resume.
			if (!this.IsWritable)
			{
				return;
			}

			SetFileCountText(this.CurrentFile, this.FilesFound);

			string name = Path.GetFileName(EventArgs.File.FullName);
			string dest = Path.GetDirectoryName(EventArgs.File.FullName);
			SetSavingTo(dest);

			SetCurrentFile(name);

			SetByteCount(EventArgs.TotalFileSize, EventArgs.TotalBytesLoaded);
			// Percent of the file received. For example, 100.0 / 4000 * 1000 gives 25. If
			// TotalFileSize is 0, the double division gives Infinity or NaN before the cast to
			// int.
			StepToFile((int)(100.0 / EventArgs.TotalFileSize * EventArgs.TotalBytesLoaded));

			// Create the directory if it doesn't exist
			String dir = Path.GetDirectoryName(EventArgs.File.FullName);
			Logging.LogDetail("RMFolderProgress Session_FileDownloadChunk DirectoryName {0}", dir);

			bool mkdir;

			// This loop runs again only when the user picks Retry. Every other outcome exits after
			// one attempt.
			do
			{
				mkdir = false;

				try
				{
					if (!Directory.Exists(dir))
					{
						Directory.CreateDirectory(dir);
					}

					// Now write it to disk
					if (Stream == null)
					{
						// FileMode.Create truncates any existing file, so only the first chunk may
						// open it. Later chunks append through the same open stream.
						Stream =
							new FileStream(EventArgs.File.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
					}

					// Only BytesLoaded bytes of the chunk buffer are written, because the buffer
					// may be larger than the data.
					Stream.Write(EventArgs.Data, 0, (int)EventArgs.BytesLoaded);
				}
				catch (FileNotFoundException e)
				{
					Logging.LogError("FileNotFoundException");

					Gardalia.Restore.Utilities.Reporter.AddLogEntry(
					  EventArgs.File.ID,
					  EventArgs.File.FullName,
					  RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"), RestoreManager.ReadableExceptionMessage(e), 0);

					IsWritable = false;

					// Missing paths are not retried and no prompt is shown.
					break; // Don't try again ...
				}
				catch (DirectoryNotFoundException e)
				{
					Logging.LogError("DirectoryNotFoundException");

					Gardalia.Restore.Utilities.Reporter.AddLogEntry(
					  EventArgs.File.ID,
					  EventArgs.File.FullName,
					  RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"), RestoreManager.ReadableExceptionMessage(e), 0);

					IsWritable = false;

					break; // Don't try again ...
				}
				catch (Exception e)
				{
					Logging.LogError(e);

					if (PromptOnFileSystemErrors && !SkipAllErrors)
					{
						ResponseHandler.ResponseStart(ResponseType.eRestoreShowErrorGUI);
						ResponseHandler.ResponseSetArgument("filename", EventArgs.File.FullName);
						ResponseHandler.ResponseSetArgument("statustext", e.Message);
						ResponseHandler.ResponseExecute();
						ResponseHandler.ResponseExecuteCompleted();

						// Blocks the restore thread until the user interface calls
						// HandleFileError. Reset re-arms the event for the next prompt.
						this.ErrorResetEvent.WaitOne();
						this.ErrorResetEvent.Reset();

						switch (this.ErrorResult)
						{
							case DialogResult.Retry:
								// IsWritable stays set on Retry, so a successful retry keeps the
								// file's later chunks.
								mkdir = true;
								break;
							case DialogResult.Abort:
								mkdir = false;
								SkipAllErrors = true;
								Gardalia.Restore.Utilities.Reporter.AddLogEntry(
								  EventArgs.File.ID,
								  EventArgs.File.FullName,
								  RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"), RestoreManager.ReadableExceptionMessage(e), 0);

								break;
							case DialogResult.Ignore:

								Gardalia.Restore.Utilities.Reporter.AddLogEntry(
								  EventArgs.File.ID,
								  EventArgs.File.FullName,
								  RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"), RestoreManager.ReadableExceptionMessage(e), 0);

								break;
						}
					}
					else
					{
						Gardalia.Restore.Utilities.Reporter.AddLogEntry(
						  EventArgs.File.ID,
						  EventArgs.File.FullName,
						  RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"), RestoreManager.ReadableExceptionMessage(e), 0);

					}
					// After any outcome other than Retry this file's remaining chunks are skipped.
					// A successful retry never reaches this line, because the catch is not entered.
					if (!mkdir)
					{
						IsWritable = false;
					}

				}
			}
			while (mkdir);
		}

		/// <summary>
		/// Called from the user interface with the dialog choice as an int, which is cast to
		/// DialogResult. It then wakes the thread waiting in OnFileDownloadChunk.
		/// </summary>
		public void HandleFileError(int result)
		{
			this.ErrorResult = (DialogResult)result;
			this.ErrorResetEvent.Set();
		}

		/// <summary>
		/// Called once a file download has completed.
		/// </summary>
		/// <param name="sender">Ignored.</param>
		/// <param name="EventArgs">Information on the event.</param>
		public void OnFileDownloadComplete(object sender, FileDownloadCompleteEventArgs EventArgs)
		{
			// Close failures are caught so that the file is logged as not restored and the
			// counters still advance.
			string closeError = null;
			if (Stream != null)
			{
				try
				{
					Stream.Close();
				}
				catch (Exception e)
				{
					closeError = RestoreManager.ReadableExceptionMessage(e);
				}
			}
			Stream = null;

			if (!IsWritable)
			{
				// A failed write was logged as not restored when it happened.
				Logging.LogDetail("RMFolderProgress RestoreUI.Common.FILE_NOT_RESTORED");
			}
			else if (EventArgs.IsError || closeError != null)
			{
				Logging.LogError("RMFolderProgress Session_FileDownloadComplete {0} {1}", closeError ?? EventArgs.Message, IsWritable);

				Gardalia.Restore.Utilities.Reporter.AddLogEntry(
				  EventArgs.File.ID,
				  EventArgs.File.FullName,
				  RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"), closeError ?? EventArgs.Message, 0);

				Logging.LogDetail("RMFolderProgress RestoreUI.Common.FILE_NOT_RESTORED");
			}
			else
			{
				Logging.LogVerbose("RMFolderProgress Session_FileDownloadComplete {0} {1}", EventArgs.Message, IsWritable);

				Gardalia.Restore.Utilities.Reporter.AddLogEntry(
				  EventArgs.File.ID,
				  EventArgs.File.FullName,
				  RestoreUI.Localisation.LocalisationManager.GetString("Common_FileRestored"), string.Empty, EventArgs.TotalFileSize);

				Logging.LogDetail("RMFolderProgress RestoreUI.Common.FILE_RESTORED");
			}

			// Resets the skip state for the next file.
			IsWritable = true;

			// Advances even for failed files, so the "N of M" count keeps moving.
			CurrentFile++;
		}

		/// <summary>
		/// Delete the current file being downlooaded.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="file"></param>
		public void OnClearBrokenDownload(object sender, Gardalia.Restore.Objects.File file)
		{
			// The partial file is deleted only if this object still holds it open. Delete errors
			// are ignored.
			if (Stream != null)
			{
				Stream.Close();
				Stream = null;
				try
				{
					System.IO.File.Delete(file.FullName);
				}
				catch { }
			}
		}

		/// <summary>
		/// Response to an error
		/// </summary>
		public enum DialogResult
		{
			/// <summary>
			/// The values are matched against the int that HandleFileError receives, so keep them
			/// in step with the user interface.
			/// </summary>
			None = 0,
			OK = 1,
			Cancel = 2,
			Abort = 3,
			Retry = 4,
			Ignore = 5,
			Yes = 6,
			No = 7,
		}

		#endregion
	}
}
