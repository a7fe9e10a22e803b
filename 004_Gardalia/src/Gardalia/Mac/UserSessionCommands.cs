/*
 * Carries commands from the Mac UI into the running LanveVan user session. Each instance is built
 * for one CommandType, and the Execute, ExecuteStringResponse, ExecuteArrayResponse and
 * ExecuteObjectResponse methods switch on it to pick a handler. Handlers read their inputs from
 * the inherited parameters collection by string key. Results come back either as return values or
 * as ResponseHandler messages, each built as ResponseStart, then arguments, then ResponseExecute
 * and ResponseExecuteCompleted. Two static dictionaries are shared by every instance: transfers
 * started by DoOpenFileOperation, keyed by file id, and progress handlers keyed by the UI's
 * integer identifier. Many handlers return early with 0, "" or null when no user session exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MacClient.MacWrappers;
using Gardalia.Objects;
using Gardalia.Interfaces;
using LanveVan;

using ICSharpCode.SharpZipLib.Core;

namespace Gardalia.Mac
{
	/// <summary>
	/// Each instance serves one command kind, chosen at construction. State that must outlive a
	/// single command, such as running transfers and progress handlers, lives in static fields,
	/// because the finish callbacks and AbortTransfer may run on a different instance.
	/// </summary>
	public class UserSessionCommands : Command
	{
		/// <summary>
		/// Set once by the constructor and read by all four Execute methods. A type that a given
		/// Execute method does not list falls through to its default result.
		/// </summary>
		private CommandType commandType;

		// keep track of the filenames of files that we are transferring
		// this can come from the contextual menu with Open Local or Upload Now
		public static Dictionary<string, IDataTransferObject> _transferList;

		private static IBackupSetProxy _backupSetProxy;

		/// <summary>
		/// Keyed by the "identifier" int the UI sends. An entry exists only while MakeFilesOnline,
		/// MakeFilesLocal or QueueFilesForUpload runs its helper call. A reused identifier replaces
		/// the earlier handler through the indexer instead of throwing.
		/// </summary>
		public static Dictionary<int, IFileProgress> _fileProgressList;

		/// <summary>
		/// Per instance, unlike the dictionaries. Transfers started through it are tracked in the
		/// static _transferList, not here.
		/// </summary>
		private MacClient.MacWrappers.BriefcaseFileHelpers _briefcaseFileHelpers = new MacClient.MacWrappers.BriefcaseFileHelpers();

		/// <summary>
		/// Indexed by how many times GetDisplayBytes divided by 1024: 0 bytes, 1 KB, 2 MB, 3 GB, 4
		/// TB. The KB pattern has no decimal places, so 2048 bytes shows as "2 KB", while MB and
		/// above keep two decimals.
		/// </summary>
		private readonly string[] _downloadFormat = new string[]
		{
			"{0:###,##0} bytes",
			"{0:###,###} KB",
			"{0:###,###,###.00} MB",
			"{0:###,###,###.00} GB",
			"{0:###,###,###.00} TB"
		};

		/// <summary>
		/// Creates the shared dictionaries only when they are still null. Every later instance
		/// therefore reuses the same ones, and entries added by earlier commands stay visible.
		/// </summary>
		public UserSessionCommands(CommandType type)
		{
			commandType = type;
			if (_transferList == null)
				_transferList = new Dictionary<string, IDataTransferObject>();      // {path: transferObject}
			if (_fileProgressList == null)
				_fileProgressList = new Dictionary<int, IFileProgress>();
			// NOTE: never flush this list.  It's purged when the entries are completed.
		}

		/// <summary>
		/// Entry point for commands with an integer result. Query commands return 1 or 0, and
		/// action commands run and then reach the final return 0. Any type not listed also gives 0.
		/// </summary>
		public override int Execute()
		{
			switch (commandType)
			{
			case CommandType.eIsDownloadsPaused:
				return IsDownloadsPaused();
			case CommandType.eIsUploadsPaused:
				return IsUploadsPaused();
			case CommandType.ePauseResumeDownloads:
				PauseResumeDownloads();
				break;
			case CommandType.ePauseResumeUploads:
				PauseResumeUploads();
				break;
			case CommandType.eStopUserSession:
				StopUserSession();
				break;
			// The URL getters are also reachable here, but their strings are discarded. The text
			// reaches the caller only through ExecuteStringResponse.
			case CommandType.eGetUpdateAccountURL:
				GetUpdateAccountURL();
				break;
			case CommandType.eGetOptionsHelpURL:
				GetOptionsHelpURL();
				break;
			case CommandType.eGetSecurityExplanationURL:
				GetSecurityExplanationURL();
				break;
			case CommandType.eSendProblemReport:
				SendProblemReport();
				break;
			case CommandType.eStartMainAsync:
				StartMainAsync();
				break;
			case CommandType.eMakeFilesOnline:
				MakeFilesOnline();
				break;
			case CommandType.eMakeFilesLocal:
				MakeFilesLocal();
				break;
			case CommandType.eDoOpenFileOperation:
				DoOpenFileOperation();
				break;
			case CommandType.eAbortTransfer:
				AbortTransfer();
				break;
			case CommandType.eShareFiles:
				ShareFiles();
				break;
			case CommandType.eStopSharingFiles:
				StopSharingFiles();
				break;
			case CommandType.eIsBackupsPaused:
				return IsBackupsPaused();
			case CommandType.ePauseResumeBackups:
				PauseResumeBackups();
				break;
			case CommandType.eQueueForUpload:
				QueueFilesForUpload();
				break;
			case CommandType.eUpdateBandwidth:
				UpdateBandwidth();
				break;
			case CommandType.eReloadPriority:
				ReloadPriority();
				break;
            // The four queue-size queries answer 0 without asking the session.
            case CommandType.eGetBackupUploadQueueSize:
                return 0;
            case CommandType.eGetBriefcaseUploadQueueSize:
                return 0;
            case CommandType.eGetBriefcaseDownloadQueueSize:
                return 0;
            case CommandType.eGetLanTransferQueueSize:
                return 0;
			case CommandType.eUpdateP2PState:
				UpdateP2PState();
				break;
			case CommandType.eP2PChangePeerEnabledState:
				P2PChangePeerEnabledState();
				break;
			case CommandType.eUpdateShareInfo:
				UpdateShareInfo();
				break;
			case CommandType.eUpdateBusinessShareInfo:
				GetBusinessShareDetails();
				break;
			case CommandType.eCreateBusinessShare:
				CreateBusinessShare();
				break;
			case CommandType.eAddFileComment:
				return AddFileComment();
			case CommandType.eRemoveFileComment:
				return RemoveFileComment();
			case CommandType.eEncryptBriefcaseChanged:
				return EncryptBriefcaseChanged();
			case CommandType.eUpdateRunningServices:
				return UpdateRunningServices();
			}

			return 0;
		}

		/// <summary>
		/// Entry point for commands with a string result. The queue-item queries and every unlisted
		/// type return the literal "Unimplemented" rather than null or "".
		/// </summary>
		public override string ExecuteStringResponse()
		{
			switch (commandType)
			{
			case CommandType.eGetUpdateAccountURL:
				return GetUpdateAccountURL();
			case CommandType.eGetOptionsHelpURL:
				return GetOptionsHelpURL();
			case CommandType.eGetSecurityExplanationURL:
				return GetSecurityExplanationURL();
			case CommandType.eGetShareURLFormat:
				return GetShareURLFormat();
			case CommandType.eGetOpenWebPortalURL:
				return GetOpenWebPortalURL();
			case CommandType.eGetBUExclusionPagelURL:
				return GetBackupExclusionsPageURL();
			case CommandType.eGetBackupUploadQueueItemAt:
				return "Unimplemented";
			case CommandType.eGetBriefcaseUploadQueueItemAt:
				return "Unimplemented";
			case CommandType.eGetBriefcaseDownloadQueueItemAt:
				return "Unimplemented";
			case CommandType.eGetLanTransferQueueItemAt:
				return "Unimplemented";
			case CommandType.eGetFolderIcon:
				return GetFolderIcon();
			}

			return "Unimplemented";
		}

		/// <summary>
		/// Only the address book has an array result; every other type returns null.
		/// </summary>
		public override string[] ExecuteArrayResponse()
		{
			switch (commandType)
			{
			case CommandType.eGetShareAddressBook:
				return GetShareAddressBook();
			}
			return null;
		}

		/// <summary>
		/// Returns either the session's file comment object or a boxed long from
		/// GetCryptoRemaining; other types give null.
		/// </summary>
		public override object ExecuteObjectResponse ()
		{
			switch (commandType) {
			case CommandType.eRetrieveFileComments:
				return RetrieveFileComments();
            case CommandType.eGetCryptoRemaining:
                return GetCryptoRemaining();
			}
			return null;
		}

		/// <summary>
		/// Returns 1 when the call was forwarded to the session and 0 when no session exists, so
		/// the caller can tell the two apart.
		/// </summary>
		public int UpdateRunningServices()
		{
            if (LanveVan.Startup.UserSession == null)
            {
                return 0;
            }


            LanveVan.Startup.UserSession.UpdateRunningServices();
            return 1;
		}
    
		/// <summary>
		/// The steps run in this order: crypto is stopped, unused files are released and the config
		/// cache is flushed, and only then is crypto restarted with false. The restart therefore
		/// happens after the cached config has been cleared. Both the no-session path and the
		/// normal path return 0.
		/// </summary>
		public int EncryptBriefcaseChanged()
		{
            if (LanveVan.Startup.UserSession == null)
            {
                return 0;
            }

			LanveVan.Startup.UserSession.MetadataHandler.StopCrypto();
			LanveVan.Startup.UserSession.FileSystem.ReleaseUnusedFiles();
			LanveVan.Startup.UserSession.Config.FlushCache();
			LanveVan.Startup.UserSession.MetadataHandler.StartCrypto(false);
			return 0;
		}

		/// <summary>
		/// Reads the pause flag kept by the status dialog, not by the session. With no dialog the
		/// answer is 0 (not paused).
		/// </summary>
		public int IsDownloadsPaused()
		{
			if (LanveVan.Startup.UIController.StatusDialog == null)
            {
                return 0;
            }
			else if (LanveVan.Startup.UIController.StatusDialog.DownloadsPaused)
            {
                return 1;
            }

             return 0;
		}

		/// <summary>
		/// Same rule as IsDownloadsPaused, using the dialog's UploadsPaused flag.
		/// </summary>
		public int IsUploadsPaused()
		{

			if (LanveVan.Startup.UIController.StatusDialog == null)
			{
                return 0;
            }
            else if (LanveVan.Startup.UIController.StatusDialog.UploadsPaused)
			{
                return 1;
            }

			return 0;
		}

		/// <summary>
		/// Same rule again, using the dialog's BackupUploadsPaused flag.
		/// </summary>
		public int IsBackupsPaused()
		{
			if (LanveVan.Startup.UIController.StatusDialog == null)
            {
                return 0;
            }
			else if (LanveVan.Startup.UIController.StatusDialog.BackupUploadsPaused)
            {
                return 1;
            }
            
			return 0;
		}

		// called when the transfer window gets PauseResume
		public void PauseResumeDownloads()
		{
			if (LanveVan.Startup.UserSession == null)
				return;

			// Forwards to PauseDownloadQueue. This method keeps no state of its own.
			LanveVan.Startup.UserSession.SynchronisationHandler.PauseDownloadQueue();

		}

		public void PauseResumeUploads()
		{
            if (LanveVan.Startup.UserSession == null)
                return;

            // Forwards to PauseUploadQueue; nothing happens when no session exists.
            LanveVan.Startup.UserSession.SynchronisationHandler.PauseUploadQueue();

		}

		public void PauseResumeBackups()
		{
            if (LanveVan.Startup.UserSession == null)
                return;

            // Forwards to PauseBackupUploadQueue; nothing happens when no session exists.
            LanveVan.Startup.UserSession.SynchronisationHandler.PauseBackupUploadQueue();
		}

		/// <summary>
		/// The UI gets eShutdownFinished on all three paths: no session, a clean stop, and a stop
		/// that throws. An exception from Startup.Stop is caught and logged, so it never keeps the
		/// UI waiting for the finished message.
		/// </summary>
		public void StopUserSession()
        {
            if (LanveVan.Startup.UserSession == null)
            {
                ResponseHandler.ResponseStart(ResponseType.eShutdownFinished, 0);
                ResponseHandler.ResponseExecute();
                
                ResponseHandler.ResponseExecuteCompleted();
                return;
            }

            try
            {
                LanveVan.Startup.Stop();
            }
            catch (Exception laEx)
            {
                Logging.LogNormal("StopUserSession exception {0}", laEx.ToString());
            }
            ResponseHandler.ResponseStart(ResponseType.eShutdownFinished, 0);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();

		}

		/// <summary>
		/// Returns "" when no session exists; otherwise returns the session's web-portal settings
		/// URL.
		/// </summary>
		public string GetUpdateAccountURL()
		{
			if (LanveVan.Startup.UserSession == null)
            {
                return "";
            }

			return LanveVan.Startup.UserSession.GetWebPortalSettingsUrl();

		}

		public string GetOptionsHelpURL()
		{
			string url = string.Empty;

			return url;
		}

		public string GetSecurityExplanationURL()
		{
			string url = string.Empty;

			return url;
		}

		public void SendProblemReport()
		{
		}


		/// <summary>
		/// Has no session check, since it calls the startup routine directly.
		/// </summary>
		public void StartMainAsync()
        {
            LanveVan.Startup.MainAsyncStart();
        }

		/// <summary>
		/// Takes the "path" parameter and returns the icon path the metadata handler derives from
		/// the folder's desktop.ini. The session is used without a null check, so this needs a
		/// running session.
		/// </summary>
		public string GetFolderIcon()
		{
			string path = (string)parameters["path"];

			string k = LanveVan.Startup.UserSession.MetadataHandler.GetIconPathForDesktopIni(path);

			return k;
		}

		/// <summary>
		/// Keeps the progress handler in _fileProgressList only while OnKeepFileOnline runs. It is
		/// removed as soon as that call returns, because the removal comes right after it.
		/// </summary>
		public void MakeFilesOnline()
		{
			int k = (int)parameters["identifier"];
			FileProgressHandler li = new FileProgressHandler(k);
			_fileProgressList[k] = li;
			string[] fileList = (string[])parameters["filelist"];
			_briefcaseFileHelpers.OnKeepFileOnline(li, fileList, LanveVan.Startup.UserSession);
			_fileProgressList.Remove(k);
		}

		/// <summary>
		/// Same pattern as MakeFilesOnline, calling OnStoreFileLocally instead.
		/// </summary>
		public void MakeFilesLocal()
		{
			int k = (int)parameters["identifier"];
			FileProgressHandler li = new FileProgressHandler(k);
			_fileProgressList[k] = li;
			string[] fileList = (string[])parameters["filelist"];
			_briefcaseFileHelpers.OnStoreFileLocally(li, fileList, LanveVan.Startup.UserSession);
			_fileProgressList.Remove(k);
		}

		/// <summary>
		/// Parameters: "filename", "options" and "alwaysuseselection", where only 1 means true.
		/// When the helper returns a transfer, it is recorded under the file's id and the UI is
		/// told that progress has started. When the helper reports the file as not found, an
		/// offline message goes out instead.
		/// </summary>
		public void DoOpenFileOperation ()
		{
			string path = (string)parameters["filename"];
			FileOpenOptions options = (FileOpenOptions)parameters["options"];
			int i = (int)parameters["alwaysuseselection"];
			bool alwaysUseSelection = false;
			if (i == 1)
				alwaysUseSelection = true;

			bool notFound;
			try
			{
				// Transfers are paused for the whole open attempt. The finally block resumes them
				// on every exit, including the early returns inside the try.
				LanveVan.Startup.UserSession.SynchronisationHandler.PauseTransfers();

				IDataTransferObject transfer = null;
					// notFound is assigned here through out. If this call throws, the exception
					// leaves the method after the finally block runs, so the notFound check below
					// is never reached with an unset value.
					transfer = _briefcaseFileHelpers.OnOpenOnlineFile (path, options, alwaysUseSelection, LanveVan.Startup.UserSession, out notFound);
					if (transfer != null)
					{
						try
						{
							GardaliaFileData createdFileData =  LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(path);

							// When a transfer for this file id is already tracked, the method
							// returns before subscribing again. The existing transfer keeps its
							// single pair of handlers, and no second start message is sent.
							if (_transferList.ContainsKey (createdFileData.Id))      // ok to be already here
                                return;

							// keep track of this in the transfer list
							_transferList[createdFileData.Id] = transfer;

							// downloading and uploading, respectively.
							if (options == FileOpenOptions.OpenLocal)
							{
								// The identifier sent here is the file id. The progress and
								// finished messages later send the same id, so the UI can match
								// them to this start.
								ResponseHandler.ResponseStart(ResponseType.eDownloadProgressStart, 0);
								ResponseHandler.ResponseSetArgument("filename", path);
								ResponseHandler.ResponseSetArgument("identifier", createdFileData.Id);
								ResponseHandler.ResponseExecute();
                                ResponseHandler.ResponseExecuteCompleted();
								// The handlers are instance methods, so the transfer holds a
								// reference to this command object until the finish handler
								// unsubscribes both.
								transfer.TransferFinished += new TransferFinishedDelegate (DownloadTransferFinished);
								transfer.ProgressChanged += new ProgressChangedDelegate (DownloadProgressChanged);
                                return;
							}

							if (options == FileOpenOptions.UploadNow)
							{
								// Mirrors the OpenLocal branch, using the upload response types
								// and handlers.
								ResponseHandler.ResponseStart(ResponseType.eUploadProgressStart, 0);
								ResponseHandler.ResponseSetArgument("filename", path);
								ResponseHandler.ResponseSetArgument("identifier", createdFileData.Id);
								ResponseHandler.ResponseExecute();
                                ResponseHandler.ResponseExecuteCompleted();
								transfer.TransferFinished += new TransferFinishedDelegate (UploadTransferFinished);
								transfer.ProgressChanged += new ProgressChangedDelegate (UploadProgressChanged);
                                return;
							}
						}
						catch (Exception e)
						{
							// A failure after the transfer was returned is only logged at verbose
							// level. Control then falls through to the notFound check.
							Logging.LogVerbose("DoOpenFileOperation exception {0}", e.ToString());
						}
					}

			}
			finally
			{
				LanveVan.Startup.UserSession.SynchronisationHandler.ResumeTransfers();
			}

			// notFound comes from the helper. The message type follows the open option: OpenLocal
			// gives eDownloadOffline and UploadNow gives eUploadOffline, and each carries only the
			// file name.
			if (notFound)
			{
				if (options == FileOpenOptions.OpenLocal)
				{
					ResponseHandler.ResponseStart(ResponseType.eDownloadOffline, 0);
					ResponseHandler.ResponseSetArgument("filename", path);
					ResponseHandler.ResponseExecute();
                    ResponseHandler.ResponseExecuteCompleted();
				}

				if (options == FileOpenOptions.UploadNow)
				{
					ResponseHandler.ResponseStart(ResponseType.eUploadOffline, 0);
					ResponseHandler.ResponseSetArgument("filename", path);
					ResponseHandler.ResponseExecute();
                    ResponseHandler.ResponseExecuteCompleted();
				}
			}
		}

		/// <summary>
		/// Handler for transfer progress, looked up by path each time to get the file id. "%@" and
		/// "%%" are not special to string.Format and pass through as written, leaving Cocoa-style
		/// placeholders for the UI to fill. Example: CurrentBps 153600 gives speed "150.00 %@", and
		/// 42 percent gives "%@ 42%%".
		/// </summary>
		private void DownloadProgressChanged(IDataTransferObject sender)
		{
			string display = string.Format("{0} / {1}", 
				GetDisplayBytes(sender.CurrentPosition),
				GetDisplayBytes(sender.TotalSize));

			GardaliaFileData fileData = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(sender.Path);
			ResponseHandler.ResponseStart(ResponseType.eDownloadProgressUpdate, 0);
			ResponseHandler.ResponseSetArgument("identifier", fileData.Id);
			ResponseHandler.ResponseSetIntArgument("percent", sender.PercentComplete);
			ResponseHandler.ResponseSetArgument("speed", string.Format ("{0:###,###,###,##0.00} %@", (double)sender.CurrentBps/1024.0));
			ResponseHandler.ResponseSetArgument("position", display);
			ResponseHandler.ResponseSetArgument("download", string.Format("%@ {0}%%", sender.PercentComplete));                    
			ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Unsubscribes both handlers, reports the outcome (didcomplete as 1/0 and reason as its
		/// int value), and removes the file id from _transferList. After a completed download, the
		/// file data is reloaded by id, and the UI is asked to open the file only if it still
		/// exists and is not marked deleted.
		/// </summary>
		private void DownloadTransferFinished (IDataTransferObject sender, bool didcomplete, TransferFailedReason reason)
		{
                Logging.LogVerbose("DownloadTransferFinished (path = \"{0}\", didcomplete = {1}, reason = {2})", sender.Path, didcomplete, reason);

			// The file id is found again by path because _transferList is keyed by id, while the
			// transfer only exposes its path.
			GardaliaFileData fileData = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(sender.Path);

			sender.TransferFinished -= DownloadTransferFinished;
			sender.ProgressChanged -= DownloadProgressChanged;

			ResponseHandler.ResponseStart(ResponseType.eDownloadProgressFinished, 0);
			ResponseHandler.ResponseSetArgument("identifier", fileData.Id);
			ResponseHandler.ResponseSetIntArgument("didcomplete", didcomplete ? 1 : 0);
			ResponseHandler.ResponseSetIntArgument("reason", (int)reason);
			ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();

			_transferList.Remove (fileData.Id);

			if (didcomplete)
			{
				Logging.LogVerbose("DownloadTransferFinished: opening \"{0}\"...", sender.Path);
                // Uses the reloaded record's Path for the open message, not sender.Path.
                GardaliaFileData currentFileData = LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(fileData.Id);

                if (currentFileData != null && !currentFileData.Deleted)
                {
                    ResponseHandler.ResponseStart(ResponseType.eOpenFile, 0);
                    ResponseHandler.ResponseSetArgument("filename", currentFileData.Path);
                    ResponseHandler.ResponseExecute();
                    ResponseHandler.ResponseExecuteCompleted();
                }    
			}
		}

		/// <summary>
		/// Same as DownloadProgressChanged except for the response type and the label "Uploaded
		/// N%%". The argument keeps the name "download".
		/// </summary>
		private void UploadProgressChanged (IDataTransferObject sender)
		{
			string display = string.Format("{0} / {1}", 
				GetDisplayBytes(sender.CurrentPosition),
				GetDisplayBytes(sender.TotalSize));

			GardaliaFileData fileData = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(sender.Path);
			ResponseHandler.ResponseStart(ResponseType.eUploadProgressUpdate, 0);
			ResponseHandler.ResponseSetArgument("identifier", fileData.Id);
			ResponseHandler.ResponseSetIntArgument("percent", sender.PercentComplete);
			ResponseHandler.ResponseSetArgument("speed", string.Format ("{0:###,###,###,##0.00} %@", (double)sender.CurrentBps/1024.0));
			ResponseHandler.ResponseSetArgument("position", display);
			ResponseHandler.ResponseSetArgument("download", string.Format("Uploaded {0}%%", sender.PercentComplete));                    
			ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
		}

		/// <summary>
		/// Same as DownloadTransferFinished without the final open step, since an upload leaves
		/// nothing to open.
		/// </summary>
		private void UploadTransferFinished (IDataTransferObject sender, bool didcomplete, TransferFailedReason reason)
		{
			GardaliaFileData fileData = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(sender.Path);

			sender.TransferFinished -= UploadTransferFinished;
			sender.ProgressChanged -= UploadProgressChanged;

			ResponseHandler.ResponseStart(ResponseType.eUploadProgressFinished, 0);
			ResponseHandler.ResponseSetArgument("identifier", fileData.Id);
			ResponseHandler.ResponseSetIntArgument("didcomplete", didcomplete ? 1 : 0);
			ResponseHandler.ResponseSetIntArgument("reason", (int)reason);
			ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();

			_transferList.Remove (fileData.Id);
		}

		/// <summary>
		/// Divides by 1024 while the value is at least 1024, truncating to two decimals at each
		/// step, and then formats with the pattern for the number of divisions. Example: 1,572,864
		/// bytes becomes 1536 after one step and 1.5 after two, giving "1.50 MB". 500 bytes needs
		/// no division and gives "500 bytes".
		/// </summary>
		private string GetDisplayBytes(long bytes)
		{
			double bytesOut = (double)bytes;

			int index = 0;
			while(index < _downloadFormat.Length && bytesOut >= 1024)
			{
				// (long)(100 * x / 1024) / 100.0 truncates rather than rounds. 1535 bytes gives
				// 149.90..., truncated to 149, which is 1.49.
				bytesOut = (long)(100 * bytesOut / 1024) / 100.0;
				index++;
			}

			string output = string.Format(_downloadFormat[index], bytesOut);

			return output;
		}

		/// <summary>
		/// The "identifier" parameter is matched against _transferList keys, which are file ids
		/// stored by DoOpenFileOperation. A found transfer gets HardAbort(false), but its entry is
		/// not removed here; only the finish handlers remove entries. A missing key is logged, and
		/// any exception, such as a failed cast, is caught and logged.
		/// </summary>
		public void AbortTransfer()
		{
	        try
	        {
	            string filePath = (string)parameters["identifier"];       // path or identifier.. for all these commands

				if (_transferList.ContainsKey (filePath))
				{
					IDataTransferObject dto = _transferList[filePath];
				
					if (dto != null)
					{
						dto.HardAbort(false);
					}
				}
				else
				{
					Logging.LogNormal ("AbortTransfer failed to find transfer for {0}", filePath);
				}
	        }
	        catch (Exception e)
	        {
	            Logging.LogNormal("AbortTransfer exception {0}", e.ToString());
	        }
		}

		/// <summary>
		/// Parameters: "filelist", "sharename", "sharetype", and the parallel arrays "firstnames",
		/// "lastnames" and "emails". Only the first file is shared. The UI receives
		/// eSharedFilesDone with ShareID and ShareName, or eSharedFilesFailed when the file is
		/// unknown, the handler fails, or anything throws.
		/// </summary>
		public void CreateBusinessShare()
		{
			Logging.LogVerbose("UserSessionCommands:CreateBusinessShare: begin...");

            try
            {
                if (LanveVan.Startup.UserSession == null)
                    return;

                string[] files = (string[])parameters["filelist"];
                string shareName = (string)parameters["sharename"];
				int shareType = (int)parameters["sharetype"];
                
                string[] firstnames = (string[])parameters["firstnames"];
                string[] lastnames = (string[])parameters["lastnames"];
                string[] emails = (string[])parameters["emails"];

				// An empty filelist throws here. The catch below then sends eSharedFilesFailed.
				string path = files[0];
			
				// A trailing ".ld" is removed before the metadata lookup, for example "a/b.doc.ld"
				// becomes "a/b.doc". The same rule appears in every share command in this class.
				if (path.EndsWith(".ld"))
				{
					path = path.Substring(0, path.Length - ".ld".Length);
				}

                GardaliaFileData file = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(path);

				if (file == null)
				{
					Logging.LogError("UserSessionCommands:CreateBusinessShare: GetFileDataByPath \"{0}\" failed", files[0]);

                ResponseHandler.ResponseStart(ResponseType.eSharedFilesFailed, 0);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
					return;
				}

				List<AddressBookEntry> addresses = new List<AddressBookEntry>();

				// The loop length comes from firstnames alone. A shorter lastnames or emails array
				// throws, and the outer catch reports that as a failed share.
				for(int i=0;i<firstnames.Length;i++)
				{
					addresses.Add(new AddressBookEntry(firstnames[i], lastnames[i], emails[i]));
				}
		
                ShareDetails sharedetail;
				List<Account> notadded;
				// sharetype comes in as an int and is narrowed to short before the enum cast. The
				// string.Empty argument and the notadded output are passed exactly as shown.
				bool success = LanveVan.Startup.UserSession.SynchronisationHandler.CreateBusinessShare(file, shareName, (ShareType)(short)shareType, addresses, string.Empty, out sharedetail, out notadded);

				// A null sharedetail counts as failure even when success is true, because the done
				// message needs its ShareID and ShareName.
				if (!success || sharedetail == null)
                {
                    ResponseHandler.ResponseStart(ResponseType.eSharedFilesFailed, 0);
                    ResponseHandler.ResponseExecute();
                    ResponseHandler.ResponseExecuteCompleted();
					return;
                }

                ResponseHandler.ResponseStart(ResponseType.eSharedFilesDone, 0);
                ResponseHandler.ResponseSetLongArgument("ShareID", sharedetail.ShareID);
                ResponseHandler.ResponseSetArgument("ShareName", sharedetail.ShareName);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
            }
            catch (Exception e)
            {
                ResponseHandler.ResponseStart(ResponseType.eSharedFilesFailed, 0);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();

                Logging.LogError("ShareFiles failed exception {0}", e.ToString());
            }

			Logging.LogVerbose("UserSessionCommands:CreateBusinessShare: done");
		}

		// called by the UI when user clicks Send, with:
		// filelist = array of filenames
		// addresslist = email addresses
		// sharetype = share type
		// store = 1 or 0
		// message = string
		public void ShareFiles()
		{
            // Paths that do not resolve to file data are skipped silently. The share therefore
            // covers only the files that were found, and a failed response comes only when
            // ShareFile returns nothing.
            try
            {
                if (LanveVan.Startup.UserSession == null)
                    return;

                string[] files = (string[])parameters["filelist"];
                string[] addresses = (string[])parameters["addresslist"];
                int sharetype = (int)parameters["sharetype"];

                // Only 1 makes store true; any other value leaves it false.
                int v = (int)parameters["store"];
                bool store = false;
                if (v == 1)
                    store = true;

                string message = (string)parameters["message"];

				ArrayList list = new ArrayList();
				foreach(string filepath in files)
                {
                    string path = filepath;
					
                    if (path.EndsWith(".ld"))
					{
						path = path.Substring(0, path.Length - ".ld".Length);
					}

					GardaliaFileData fileToShare = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(path);
					if (fileToShare != null)
                    {
                        list.Add (fileToShare);
                    }
                }

				// ToArray(typeof(...)) turns the untyped ArrayList into the typed array the
				// handler takes.
				SharedFile[] sharedFiles = LanveVan.Startup.UserSession.SynchronisationHandler.ShareFile((GardaliaFileData[])list.ToArray(typeof(GardaliaFileData)), (ShareType)(short)sharetype, addresses, message, store);

				if (sharedFiles == null || sharedFiles.Length == 0)
                {
                    ResponseHandler.ResponseStart(ResponseType.eSharedFilesFailed, 0);
                    ResponseHandler.ResponseExecute();
                    ResponseHandler.ResponseExecuteCompleted();
                    return;
                }

                // The three arrays below share their order with sharedFiles, so index i in each
                // describes the same shared file.
                string[] shareList = new string[sharedFiles.Length];
                int cnt = 0;
                foreach (SharedFile f in sharedFiles)
                {
                    shareList[cnt] = f.ShareID.ToString();
                    cnt++;
                }

                string[] fileList = new string[sharedFiles.Length];
                cnt = 0;
				foreach(SharedFile f in sharedFiles)
                {
					// The path is read from file data loaded by FileID, so it can differ from the
					// path the UI sent, for example without the ".ld" suffix.
					GardaliaFileData d = LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(f.FileID);
					fileList[cnt] = d.Path;
                    cnt++;
                }

                string[] shareTypeList = new string[sharedFiles.Length];
                cnt = 0;
                foreach (SharedFile f in sharedFiles)
                {
                    // The share type is sent as the decimal text of its short value, for example 2
                    // becomes "2".
                    shareTypeList[cnt] = ((short)f.ShareType).ToString();
                    cnt++;
                }

                ResponseHandler.ResponseStart(ResponseType.eSharedFilesDone, 0);
                ResponseHandler.ResponseSetStringArrayArgument("sharelist", shareList);
                ResponseHandler.ResponseSetStringArrayArgument("filelist", fileList);
                ResponseHandler.ResponseSetStringArrayArgument("sharetypelist", shareTypeList);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
            }
            catch (Exception e)
            {
                ResponseHandler.ResponseStart(ResponseType.eSharedFilesFailed, 0);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();

                Logging.LogNormal("ShareFiles failed exception {0}", e.ToString());
            }
		}

		public string GetShareURLFormat()
		{
			if (LanveVan.Startup.UserSession == null)
			{
				return "";
			}

			Account account = LanveVan.Startup.UserSession.Account;

			return account == null ? string.Empty : string.Format("https://{0}.{1}/", 
                account.SubDomain, LanveVan.Startup.UserSession.Config.BaseDomain);
		}

		/// <summary>
		/// Business accounts get one tab-separated "first\tlast\temail" line per entry; other
		/// accounts get only the e-mail address. Returns null with no session, which
		/// ExecuteArrayResponse passes on unchanged.
		/// </summary>
		public string[] GetShareAddressBook()
		{
			if (LanveVan.Startup.UserSession == null)
            {
                return null;
            }

			List<AddressBookEntry> list = LanveVan.Startup.UserSession.SynchronisationHandler.GetAddressBook();
            List<string> result = new List<string>();

			bool business = LanveVan.Startup.UserSession.Account.IsBusinessUser;
			foreach(AddressBookEntry a in list)
			{
				if (business)
				{
					result.Add(string.Format("{0}\t{1}\t{2}", a.FirstName, a.LastName, a.EmailAddress));
				}
				else
				{
					result.Add (a.EmailAddress);
				}
			}

			return result.ToArray();
		}

        /// <summary>
        /// Every path returns a boxed long, including the two zero results, so the caller can unbox
        /// the object as long in all cases. The "needsencrypting" parameter becomes true only when
        /// it is 1.
        /// </summary>
        public object GetCryptoRemaining()
        {
            if (LanveVan.Startup.UserSession == null)
            {
                return (long) 0;
            }

            if (LanveVan.Startup.UserSession.MetadataHandler == null)
            {
                return (long) 0;
            }

	        int needsEncrypting = (int)parameters["needsencrypting"];
			bool b_needsEncrypting = false;
			if (needsEncrypting == 1)
				b_needsEncrypting = true;

			long toGo = LanveVan.Startup.UserSession.MetadataHandler.GetCryptoRemaining(b_needsEncrypting);
			return toGo;
        }


		/// <summary>
		/// The response carries val = 1 when RemoveShare succeeds and 0 otherwise. A trailing
		/// ".ld" is stripped from each path, as in the other share commands.
		/// </summary>
		public void StopSharingFiles()
		{
			if (LanveVan.Startup.UserSession == null)
                return;

	        try
	        {
	            // Paths that do not resolve are skipped, so RemoveShare may receive fewer files
	            // than were sent, or an empty array.
	            string[] files = (string[])parameters["filelist"];
				ArrayList list = new ArrayList();
				foreach(string filepath in files)
	            {
					string path = filepath;
					if (path.EndsWith(".ld"))
					{
						path = path.Substring(0, path.Length - ".ld".Length);
					}
					GardaliaFileData fileToShare = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(path);
					if (fileToShare != null)
	                {
	                    list.Add (fileToShare);
	                }
	            }

				bool ret = LanveVan.Startup.UserSession.SynchronisationHandler.RemoveShare((GardaliaFileData[])list.ToArray(typeof(GardaliaFileData)));

                // The reply always carries "val". On an exception only a log line is written and
                // no eStopSharingFilesDone is sent.
                ResponseHandler.ResponseStart(ResponseType.eStopSharingFilesDone, 0);
                if (ret)
                    ResponseHandler.ResponseSetIntArgument("val", 1);
                else
                    ResponseHandler.ResponseSetIntArgument("val", 0);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
				
	        }
    	    catch (Exception e)
        	{
            	Logging.LogNormal("StopSharingFiles exception {0}", e.ToString());
        	}
		}

		/// <summary>
		/// Reads the business share for the first listed file. It sends eUpdateShareInfoFailed with
		/// a status key when the file or the details cannot be loaded. Otherwise it sends
		/// eUpdateShareInfoSuccess with the share name, the type as a short, and parallel name and
		/// e-mail arrays. The session is used without a null check.
		/// </summary>
		public void GetBusinessShareDetails ()
		{
			string[] files = (string[])parameters["filelist"];

			Logging.LogVerbose("UserSessionCommands:GetBusinessShareDetails: begin... ({0})", files[0]);

			string path = files[0];
			if (path.EndsWith(".ld"))
			{
				path = path.Substring(0, path.Length - ".ld".Length);
			}

			GardaliaFileData file = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(path);

			if (file == null)
			{
                ResponseHandler.ResponseStart(ResponseType.eUpdateShareInfoFailed, 0);
                ResponseHandler.ResponseSetArgument("statustext", "Error_ShareFileNotFound");
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
				
				Logging.LogError("UserSessionCommands:GetBusinessShareDetails: failed (file not found)");
				return;
			}

			// Both starting values are replaced by the out arguments of the call below.
			ShareDetails sharedetail = new ShareDetails();
			List<Account> sharedWith = new List<Account>();

			if (!LanveVan.Startup.UserSession.SynchronisationHandler.GetBusinessShareDetails (file, out sharedetail, out sharedWith))
			{

                ResponseHandler.ResponseStart(ResponseType.eUpdateShareInfoFailed, 0);
                ResponseHandler.ResponseSetArgument("statustext", "Error_ShareLoadingInfo");
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
				
                Logging.LogError("UserSessionCommands:GetBusinessShareDetails: failed (sync handler failed)");
				return;
			}

            ResponseHandler.ResponseStart(ResponseType.eUpdateShareInfoSuccess, 0);
            // A null share name is sent as "" so the argument is never missing.
            ResponseHandler.ResponseSetArgument("ShareName", sharedetail.ShareName ?? "");
            ResponseHandler.ResponseSetIntArgument("ShareType", (short)sharedetail.ShareType);
            List<string> firstnames = new List<string>();
            List<string> lastnames = new List<string>();
            List<string> emails = new List<string>();
            
            // The three lists grow together, one item per account, so index i in each describes
            // the same person. The e-mail comes from the account's Username.
            foreach(Account a in sharedWith)
            {
                firstnames.Add(a.FirstName);
                lastnames.Add(a.LastName);
                emails.Add(a.Username);
            }

            ResponseHandler.ResponseSetStringArrayArgument("firstnames", firstnames.ToArray());
            ResponseHandler.ResponseSetStringArrayArgument("lastnames", lastnames.ToArray());
            ResponseHandler.ResponseSetStringArrayArgument("emails", emails.ToArray());
			
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
			Logging.LogVerbose("UserSessionCommands:GetBusinessShareDetails: done");
		}

		// called by the UI from setstate when changing selection - we need to tell the UI if this selection
		// has already been shared with a set of users
		public void UpdateShareInfo()
		{
			// Each resolvable path, with a trailing ".ld" removed, becomes a SharedFile holding
			// its file id and current share id. Paths that do not resolve are dropped before the
			// existing share info is requested.
			ShareDetails[] shareInfo = null;
			string[] files = (string[])parameters["filelist"];

			List<SharedFile> list = new List<SharedFile>();
			foreach(string filepath in files)
            {
                string path = filepath;

                if (path.EndsWith(".ld"))
				{
					path = path.Substring(0, path.Length - ".ld".Length);
				}

            	GardaliaFileData fileInformation = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(path);

				if (fileInformation != null)
                {
					list.Add (new SharedFile() { FileID = fileInformation.Id, ShareID = fileInformation.ShareId });
                }
			}

			shareInfo = LanveVan.Startup.UserSession.SynchronisationHandler.GetExistingShareInfo(list.ToArray());

			// A null result from the handler is the only way this method reports a loading error.
			if (shareInfo == null)
			{
				string text = "Error_LoadingShareInfo";

                ResponseHandler.ResponseStart(ResponseType.eUpdateShareInfoFailed, 0);
                ResponseHandler.ResponseSetArgument("statustext", text);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
				return;
			}

			ShareType type = ShareType.None;
			// At most one message is sent, because every branch that sends also breaks. An empty
			// shareInfo array sends nothing. Example: types [None, X, X] set type to X on the
			// second item and send success on the third. Types [X, Y] fail on the second item with
			// Error_BadShareType.
			foreach(ShareDetails detail in shareInfo)
			{
				// An inherited share stops the check at once. The text key is plural when more
				// than one detail came back and singular otherwise.
				if (detail.ShareType == ShareType.Inherited)
				{
					
					string title;
					if (shareInfo.Length > 1)
					{
						title = "Error_ItemsSharedByParent";
					}
					else
					{
						title = "Error_ItemSharedByParent";
					}
                    ResponseHandler.ResponseStart(ResponseType.eUpdateShareInfoFailed, 0);
                    ResponseHandler.ResponseSetArgument("statustext", title);
                    ResponseHandler.ResponseExecute();
                    ResponseHandler.ResponseExecuteCompleted();
					
					break;
				}
				// The first non-None type is taken. Any later different type fails with
				// Error_BadShareType.
				if (type == ShareType.None && detail.ShareType != ShareType.None)
				{
					type = detail.ShareType;
				}
				else if (detail.ShareType != ShareType.None && type != ShareType.None && detail.ShareType != type)
				{
					string text4 = "Error_BadShareType";

                    ResponseHandler.ResponseStart(ResponseType.eUpdateShareInfoFailed, 0);
                    ResponseHandler.ResponseSetArgument("statustext", text4);
                    ResponseHandler.ResponseExecute();
                    ResponseHandler.ResponseExecuteCompleted();
					
					break;
				}

                // Success is sent only while handling the last element, found by reference, so
                // every earlier element is first checked for inheritance and type conflicts.
                if (!object.ReferenceEquals(detail, shareInfo[shareInfo.Length - 1]))
                    continue;

                ResponseHandler.ResponseStart(ResponseType.eUpdateShareInfoSuccess, 0);
				
				// The address list comes from the first detail only. When it is empty, no
				// "addresslist" argument is set.
				if (shareInfo[0].Addresses.Length > 0)
				{
                    string[] list4 = new string[shareInfo[0].Addresses.Length];
						
                    int cnt1 = 0;
					foreach(string s in shareInfo[0].Addresses)
					{
                        list4[cnt1++] = s;
					}

                    ResponseHandler.ResponseSetStringArrayArgument("addresslist", list4);
				}

                // The type sent is the one accumulated here, which stays None when no
                // detail has a share type.
                ResponseHandler.ResponseSetIntArgument("sharetype", (short)type);

                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
				break;
			}
		}

		/// <summary>
		/// Registers a progress handler under the UI identifier while the helper queues the files
		/// for the destination folder. The empty string and the two false arguments are passed
		/// exactly as shown. eQueueForUploadComplete is sent only after the helper returns, and the
		/// handler is removed after that message.
		/// </summary>
		public void QueueFilesForUpload()
		{
			if (LanveVan.Startup.UserSession == null)
                return;

			string[] files = (string[])parameters["filelist"];
			string destination = (string)parameters["destination"];
			int id = (int)parameters["identifier"];
         
			FileProgressHandler li = new FileProgressHandler(id);
			_fileProgressList[id] = li;

			_briefcaseFileHelpers.QueueFilesForUpload(files, destination, string.Empty, false, false, li, LanveVan.Startup.UserSession);
            ResponseHandler.ResponseStart(ResponseType.eQueueForUploadComplete, 0);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
         			
			_fileProgressList.Remove(id);
		}

		public void UpdateBandwidth()
		{
			if (LanveVan.Startup.UserSession == null)
                return;

			// Forwards to the session's UpdateBandwidth; nothing happens when no session exists.
			LanveVan.Startup.UserSession.SynchronisationHandler.UpdateBandwidth();
		}

		
		public void ReloadPriority()
		{
			if (LanveVan.Startup.UserSession == null)
				return;

			// Forwards to RePrioritize; nothing happens when no session exists.
			LanveVan.Startup.UserSession.SynchronisationHandler.RePrioritize ();
		}

		public string GetOpenWebPortalURL()
		{
			if (LanveVan.Startup.UserSession == null)
			{
				return "";
			}

		    // Returns the session's web-portal URL, or "" when no session exists.
		    return LanveVan.Startup.UserSession.GetWebPortalURL();
		}

		public string GetBackupExclusionsPageURL()
		{
			if (LanveVan.Startup.UserSession == null)
                {
                return "";
                }

			// Returns the portal's exclusions URL, or "" when no session exists.
			return LanveVan.Startup.UserSession.GetWebPortalExclusionsUrl();
		}

		public void UpdateP2PState()
		{
			if (LanveVan.Startup.UserSession == null)
                return;

			// Forwards to UpdateP2P; nothing happens when no session exists.
			LanveVan.Startup.UserSession.SynchronisationHandler.UpdateP2P();
		}

		public void P2PChangePeerEnabledState()
		{
			if (LanveVan.Startup.UserSession == null)
                return;

			// The key "clientIndent" must match what the UI sends. "excluded" becomes true only
			// when it is 1.
			string clientIdentifier = (string)parameters["clientIndent"];
			int excluded = (int)parameters["excluded"];
			bool b_excluded = false;
			if (excluded == 1)
				b_excluded = true;
			LanveVan.Startup.UserSession.SynchronisationHandler.ChangePeerEnabledState(clientIdentifier, b_excluded);
		}

		/// <summary>
		/// Logs every parameter at normal level before use. Returns 1 when the handler reports
		/// success and 0 otherwise; the FileComment it outputs is not passed back. The session is
		/// used without a null check.
		/// </summary>
		public int AddFileComment()
		{
			foreach(DictionaryEntry k in parameters)
			{
				Logging.LogNormal(string.Format("AddFileComment, parameter {0} = {1}", k.Key, k.Value));
			}

			string fileName = (string)parameters["filename"];
			string comment = (string)parameters["comment"];
			GardaliaFileData fd = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath (fileName);
			FileComment fc;
			return LanveVan.Startup.UserSession.SynchronisationHandler.AddFileComment (fd, comment, out fc) == true ? 1 : 0;
		}

		public int RemoveFileComment()
		{
			// "commentId" must be an int for the cast to succeed. The result is 1 or 0, as in
			// AddFileComment.
			string fileName = (string)parameters["filename"];
			int commentId = (int)parameters["commentId"];
			GardaliaFileData fd = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(fileName);
			return LanveVan.Startup.UserSession.SynchronisationHandler.RemoveFileComment(fd, commentId) == true ? 1 : 0;
		}

		/// <summary>
		/// Returns the handler's result as-is through ExecuteObjectResponse, so the caller receives
		/// whatever type the handler returns.
		/// </summary>
		public object RetrieveFileComments()
		{
			string fileName = (string)parameters["filename"];
			GardaliaFileData fd = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath (fileName);

			return LanveVan.Startup.UserSession.SynchronisationHandler.RetrieveFileComments (fd);
		}
	}
}
