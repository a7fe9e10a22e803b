/*
 * Bridges a managed sync engine and a native Mac host in both directions. Outbound methods forward
 * a call name and their arguments to NativeHost.Call, to report queue progress, status, logs and
 * dialogs or to read and write settings. Inbound methods let the host reach the current session's
 * LanveVan.Filesystem through the MacFUSE_* calls, plus configuration caches, status snapshots and
 * startup checks, all via the static LanveVan.Startup. Most filesystem wrappers catch any
 * exception, log it with their arguments and return a fallback: -1 for most, 0 for sync status and
 * 0 bytes for empty reads or writes, null for directory listings. Some inbound methods check that
 * UserSession exists first and others assume it does.
 */
using System;
using System.Collections.Generic;

using Gardalia.Objects;
using Gardalia.Synchronisation;

namespace Gardalia.Mac
{
	/// <summary>
	/// Every member is static and the class keeps no state of its own; all managed state it touches
	/// is reached through LanveVan.Startup on each call.
	/// </summary>
	public class Facade
	{
		/// <summary>
		/// Each outbound method passes a string literal naming the call, then its own parameters in
		/// declared order. The literal, not the C# method name, is what NativeHost.Call receives,
		/// so renaming the method leaves the call unchanged, while editing the literal or
		/// reordering parameters changes what the host gets.
		/// </summary>
		public static void BackupUploadQueueCountChanged(int count, long position, long size) { NativeHost.Call("BackupUploadQueueCountChanged", count, position, size); }

		/// <summary>
		/// The find calls forward their values unchanged. The per-entry getters and
		/// FileAPIFindNextFile and FileAPIFindClose all take the same IntPtr handle, so a caller
		/// keeps one handle for a whole search.
		/// </summary>
		public static int FileAPIFindFirstFile(string path, string mask) { return NativeHost.Call<int>("FileAPIFindFirstFile", path, mask); }
		public static int FileAPIFindNextFile(IntPtr handle) { return NativeHost.Call<int>("FileAPIFindNextFile", handle); }
		public static string FileAPIFindFileFilename(IntPtr handle) { return NativeHost.Call<string>("FileAPIFindFileFilename", handle); }
		public static string FileAPIFindFileAlternateFilename(IntPtr handle) { return NativeHost.Call<string>("FileAPIFindFileAlternateFilename", handle); }
		public static uint FileAPIFindFileAttributes(IntPtr handle) { return NativeHost.Call<uint>("FileAPIFindFileAttributes", handle); }
		public static ulong FileAPIFindFileGetFileSize(IntPtr handle) { return NativeHost.Call<ulong>("FileAPIFindFileGetFileSize", handle); }
		public static ulong FileAPIFindFileGetCreationFileTime(IntPtr handle) { return NativeHost.Call<ulong>("FileAPIFindFileGetCreationFileTime", handle); }
		public static ulong FileAPIFindFileGetLastAccessFileTime(IntPtr handle) { return NativeHost.Call<ulong>("FileAPIFindFileGetLastAccessFileTime", handle); }
		public static ulong FileAPIFindFileGetLastModificationFileTime(IntPtr handle) { return NativeHost.Call<ulong>("FileAPIFindFileGetLastModificationFileTime", handle); }
		public static int FileAPIFindClose(IntPtr handle) { return NativeHost.Call<int>("FileAPIFindClose", handle); }

		/// <summary>
		/// FileDescriptorDup takes no arguments and returns whatever int the host gives back;
		/// FileDescriptorClose hands such an int back to it.
		/// </summary>
		public static void FileSystemChangedNotification(string path) { NativeHost.Call("FileSystemChangedNotification", path); }
		public static int FileDescriptorDup() { return NativeHost.Call<int>("FileDescriptorDup"); }
		public static void FileDescriptorClose(int handle) { NativeHost.Call("FileDescriptorClose", handle); }

		/// <summary>
		/// Pre-sync progress goes out as separate calls: a start, a total item count, per-item
		/// completion counts and a finish. The host receives them in whatever order callers make
		/// them.
		/// </summary>
		public static void PreSyncStarted() { NativeHost.Call("PreSyncStarted"); }
		public static void PreSyncSetTotalItems(ulong itemCount) { NativeHost.Call("PreSyncSetTotalItems", itemCount); }
		public static void PreSyncItemCompleted(ulong itemCount) { NativeHost.Call("PreSyncItemCompleted", itemCount); }
		public static void PreSyncFinished() { NativeHost.Call("PreSyncFinished"); }
		public static void IntegrityCheckSetProgress(uint percent) { NativeHost.Call("IntegrityCheckSetProgress", percent); }

		/// <summary>
		/// Both briefcase queue reports share the backup queue's shape: an item count plus a long
		/// position and size.
		/// </summary>
		public static void BriefcaseDownloadQueueCountChanged(int count, long position, long size) { NativeHost.Call("BriefcaseDownloadQueueCountChanged", count, position, size); }
		public static void BriefcaseUploadQueueCountChanged(int count, long position, long size) { NativeHost.Call("BriefcaseUploadQueueCountChanged", count, position, size); }

		public static void BriefcaseSetStatusLabel(string text, int state, int count) { NativeHost.Call("BriefcaseSetStatusLabel", text, state, count); }
		public static void BackupSetStatusLabel(string text, int state, int count) { NativeHost.Call("BackupSetStatusLabel", text, state, count); }
		public static void GeneralSetStatusLabel(string text, int state) { NativeHost.Call("GeneralSetStatusLabel", text, state); }

		public static void BriefcaseSetUpload(string path, string identifier, int itemsCount) { NativeHost.Call("BriefcaseSetUpload", path, identifier, itemsCount); }
		public static void BriefcaseSetDownload(string path, string identifier, int itemsCount) { NativeHost.Call("BriefcaseSetDownload", path, identifier, itemsCount); }
		public static void BackupSetUpload(string path, string identifier, int itemsCount) { NativeHost.Call("BackupSetUpload", path, identifier, itemsCount); }

		public static void BriefcaseUploadProgressChanged(string path, string identifier, int percent, string details) { NativeHost.Call("BriefcaseUploadProgressChanged", path, identifier, percent, details); }
		public static void BriefcaseDownloadProgressChanged(string path, string identifier, int percent, string details) { NativeHost.Call("BriefcaseDownloadProgressChanged", path, identifier, percent, details); }
		public static void BackupUploadProgressChanged(string path, string identifier, int percent, string details) { NativeHost.Call("BackupUploadProgressChanged", path, identifier, percent, details); }

		/// <summary>
		/// didComplete and reason are sent as plain ints; any meaning is given to them by the
		/// caller and the host.
		/// </summary>
		public static void BriefcaseUploadFinished(string path, string identifier, long size, int didComplete, int reason) { NativeHost.Call("BriefcaseUploadFinished", path, identifier, size, didComplete, reason); }
		public static void BriefcaseDownloadFinished(string path, string identifier, long size, int didComplete, int reason) { NativeHost.Call("BriefcaseDownloadFinished", path, identifier, size, didComplete, reason); }
		public static void BackupUploadFinished(string path, string identifier, long size, int didComplete, int reason) { NativeHost.Call("BackupUploadFinished", path, identifier, size, didComplete, reason); }

		/// <summary>
		/// lastScan and nextScan travel as already formatted strings here, unlike GetSummaryStats,
		/// which returns DateTime values.
		/// </summary>
		public static void BackupSetScanDetails(string rootPath, string lastScan, string nextScan, string currentDirectory, int hashQueueCount) { NativeHost.Call("BackupSetScanDetails", rootPath, lastScan, nextScan, currentDirectory, hashQueueCount); }
		public static void BriefcaseSetLastOperations(string[] lastOperations, int queueCount) { NativeHost.Call("BriefcaseSetLastOperations", lastOperations, queueCount); }
		public static void BackupSetLastOperations(string[] lastOperations, int queueCount) { NativeHost.Call("BackupSetLastOperations", lastOperations, queueCount); }

		/// <summary>
		/// The four log levels differ only in the call name sent, so the host decides how each one
		/// is shown.
		/// </summary>
		public static void LogVerbose(string message) { NativeHost.Call("LogVerbose", message); }
		public static void LogDetail(string message) { NativeHost.Call("LogDetail", message); }
		public static void LogNormal(string message) { NativeHost.Call("LogNormal", message); }
		public static void LogError(string message) { NativeHost.Call("LogError", message); }

		public static int GetSystemIdleTime() { return NativeHost.Call<int>("GetSystemIdleTime"); }
		public static void ThreadSetName(string name) { NativeHost.Call("ThreadSetName", name); }
		/// <summary>
		/// SettingGet returns a plain object from the host, and defaultValue is forwarded to the
		/// host rather than applied here, so callers must cast the result themselves.
		/// </summary>
		public static object SettingGet(int type, string username, string key, object defaultValue) { return NativeHost.Call<object>("SettingGet", type, username, key, defaultValue); }
		public static void SettingSet(int type, string username, string key, object value) { NativeHost.Call("SettingSet", type, username, key, value); }
		public static void SettingDelete(int type, string username, string key) { NativeHost.Call("SettingDelete", type, username, key); }
		public static object ConfigGet(string key) { return NativeHost.Call<object>("ConfigGet", key); }
		public static void ConfigSet(string key, object value) { NativeHost.Call("ConfigSet", key, value); }

		/// <summary>
		/// Kept private: the public SocketSetSocketOptionNOSIGPIPE below takes a Socket and passes
		/// its Handle here.
		/// </summary>
		private static void __SocketSetSocketOptionNOSIGPIPE(IntPtr handle) { NativeHost.Call("__SocketSetSocketOptionNOSIGPIPE", handle); }

		/// <summary>
		/// Takes a byte because the public ShowErrorDialog below turns its bool into 1 or 0 before
		/// calling.
		/// </summary>
		private static void __ShowErrorDialog(string message, byte runIntegrityCheck) { NativeHost.Call("__ShowErrorDialog", message, runIntegrityCheck); }

		public static void ShowConflictDialog() { NativeHost.Call("ShowConflictDialog"); }

		public static void __AddConflict(Dictionary<string, object> conflictDictionary) { NativeHost.Call("__AddConflict", conflictDictionary); }

		public static void ShowNotification(string message, int toolTipIcon) { NativeHost.Call("ShowNotification", message, toolTipIcon); }

		/// <summary>
		/// Every MacFUSE wrapper gets the filesystem through this cast. A null UserSession or a
		/// FileSystem of another type makes it throw, and since callers call it inside their try
		/// blocks, that becomes a logged error and the wrapper's fallback return.
		/// </summary>
		private static LanveVan.Filesystem FileSystem()
		{
			return (LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem;
		}

		#region File System
		public static string[] MacFUSEGetContentsOfDirectory(string path)
		{
			// Stays null if the listing throws, so the host gets null, not an empty array, and the
			// log line shows null as the result.
			string[] directoryContents = null;

			try
			{
				directoryContents = FileSystem().MacFUSE_GetContentsOfDirectory(path);
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSEGetContentsOfDirectory(Path {0}) -> {1}\r\n{2}", path, directoryContents, e);
			}

			return directoryContents;
		}

		public static int MacFUSEGetFileAttributes(string path, out ulong creationUnixTimestamp, out ulong modificationUnixTimestamp, out long size, out int isDirectory, out int posixPermissions)
		{
			// -1 is returned if the call throws. The out parameters are zeroed first because C#
			// needs them assigned on the exception path too; the log then shows whatever values
			// they held when the throw happened.
			int result = -1;
			creationUnixTimestamp = 0L;
			modificationUnixTimestamp = 0L;
			size = 0L;
			isDirectory = 0;
			posixPermissions = 0;
			try
			{
				result = FileSystem().MacFUSE_GetFileAttributes3(path,
					out creationUnixTimestamp,
					out modificationUnixTimestamp,
					out size,
					out isDirectory,
					out posixPermissions);
			}
			catch(Exception e)
			{
				Logging.LogError(
					"Facade.MacFUSEGetFileAttributes(Path {0}, CreationUnixTimestamp {1}, ModificationUnixTimestamp {2}, Size {3}, IsDirectory {4}, PosixPermissions {5}) -> {6}\r\n{7}",
					path, creationUnixTimestamp, modificationUnixTimestamp, size, isDirectory, posixPermissions, result, e);
			}

			return result;
		}

		public static int MacFUSEGetFileSyncStatus(string path)
		{
			// Builds a bitmask: 1 uploading, 2 downloading, 4 changed. Example: a file both
			// uploading and changed gives 1 | 4 = 5. The path is normalised before lookup, and a
			// failed lookup, including a null result, returns 0, the same as an idle file.
			int status = 0;

			try
			{
				GardaliaFileData data = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(LanveVan.Filesystem.StaticNormalizeFilename(path));

				// The flags are tested one after another, so any combination of the three bits can
				// be set at once.
				if(data.Uploading)
                    status |= 1 << 0;
				if(data.Downloading)
                    status |= 1 << 1;
				if(data.HasChanged)
                    status |= 1 << 2;
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSEGetFileSyncStatus(Path {0}) -> {1}\r\n{2}", path, status, e);
			}

			return status;
		}

		/// <summary>
		/// fileAttributes and shareMode are passed through to MacFUSE_CreateFile here, unlike the
		/// open wrapper further down.
		/// </summary>
		public static int MacFUSECreateItemAtPath(string path, uint desiredAccess, uint fileAttributes, uint shareMode)
		{
			int result = -1;
			try
			{
				result = FileSystem().MacFUSE_CreateFile(path, desiredAccess, fileAttributes, shareMode);
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSECreateItemAtPath(Path {0}, DesiredAccess {1}, FileAttributes {2}, ShareMode {3}) -> {4}\r\n{5}", path, desiredAccess, fileAttributes, shareMode, result, e);
			}
			return result;
		}

		/// <summary>
		/// Returns the byte count from MacFUSE_ReadFile, -1 if it throws, or 0 at once for a zero
		/// size without touching the filesystem.
		/// </summary>
		public static int MacFUSEReadFileAtPath(string path, int handle, IntPtr buffer, ulong size, ulong offset)
		{
			int result = -1;
			try
			{
				if(size > 0)
				{
					// copy to new array
					byte[] dataBuffer = BytesPool64k.DequeueBytes((int)size);

					// dataBuffer goes by ref, so the array copied from and then returned to the
					// pool is whichever one the callee leaves in the variable. Only a positive
					// result is copied, and only that many bytes; for example, a 4096-byte request
					// at end of file that returns 100 writes 100 bytes into the host's buffer.
					if((result = FileSystem().MacFUSE_ReadFile(path, handle, ref dataBuffer, size, offset)) > 0)
					{
						// copy back with IntPtr for 64 bit support
						System.Runtime.InteropServices.Marshal.Copy(dataBuffer, 0, buffer, result);
					}

					// return this buffer to the queue
					BytesPool64k.EnqueueBytes(dataBuffer);
				}
				else
				{
					result = 0;
				}
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSEReadFileAtPath(Path {0}, Handle {1}, Buffer {2}, Size {3}, Offset {4}) -> {5}\r\n{6}", path, handle, buffer, size, offset, result, e);
			}

			return result;
		}

		/// <summary>
		/// Reverses the read path: size bytes are copied from the host's pointer into a pooled
		/// array before the write, so the filesystem never sees the native pointer. The array goes
		/// back to the pool after the write returns.
		/// </summary>
		public static int MacFUSEWriteFile(string path, int handle, IntPtr buffer, ulong size, ulong offset)
		{
			int result = -1;
			try
			{
				if(size > 0)
				{
					byte[] dataBuffer = BytesPool64k.DequeueBytes((int)size);
					// The copy length comes from the same int cast as the pooled array's request,
					// so both use one length.
					System.Runtime.InteropServices.Marshal.Copy(buffer, dataBuffer, 0, (int)size);

					result = FileSystem().MacFUSE_WriteFile(path, handle, dataBuffer, size, offset);

					BytesPool64k.EnqueueBytes(dataBuffer);
				}
				else
				{
					result = 0;
				}
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSEWriteFile(Path {0}, Handle {1}, Buffer {2}, Size {3}, Offset {4}) -> {5}\r\n{6}", path, handle, buffer, size, offset, result, e);
			}

			return result;
		}

		/// <summary>
		/// The callee takes the handle before the path, the reverse of this wrapper's parameter
		/// order.
		/// </summary>
		public static int MacFUSEWriteOnlineFile(string path, int handle, string identifier)
		{
			int result = -1;
			try
			{
				result = FileSystem().MacFUSE_WriteOnlineFile(handle, path, identifier);
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSEWriteOnlineFile(Path {0}, Handle {1}, Identifier {2}) -> {3}\r\n{4}", path, handle, identifier, result, e);
			}
			return result;
		}

		/// <summary>
		/// Returns nothing, so a failed close reaches the host only as a log line, never as a
		/// result code.
		/// </summary>
		public static void MacFUSECloseFile(string path, int handle)
		{
			try
			{
				FileSystem().MacFUSE_CloseFile(path, handle);
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSECloseFile(Path {0}, Handle {1})\r\n{2}", path, handle, e);
			}
		}

		/// <summary>
		/// Returns MacFUSE_SetFileAttributes2's code, or -1 if it throws; both timestamps are
		/// forwarded as unsigned Unix values alongside the new size.
		/// </summary>
		public static int MacFUSESetAttributesOfItemAtPath(string path, int handle, ulong creationUnixTimestamp, ulong lastModificationUnixTimestamp, long fileSize)
		{
			int result = -1;
			try
			{
				result = FileSystem().MacFUSE_SetFileAttributes2(path, handle, creationUnixTimestamp, lastModificationUnixTimestamp, fileSize);
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSESetAttributesOfItemAtPath(Path {1}, CreationUnixTimestamp {2}, LastModificationUnixTimestamp {3}, FileSize {4}) -> {5}\r\n{6}", result, path, creationUnixTimestamp, lastModificationUnixTimestamp, fileSize, result, e);
			}

			return result;
		}

		/// <summary>
		/// Only path and desiredAccess reach MacFUSE_OpenFile; fileAttributes and shareMode appear
		/// only in the error log.
		/// </summary>
		public static int MacFUSEOpenFileAtPath(string path, uint desiredAccess, uint fileAttributes, uint shareMode)
		{
			int result = -1;
			try
			{
				result = FileSystem().MacFUSE_OpenFile(path, desiredAccess);
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSEOpenFileAtPath(Path {0}, DesiredAccess {1}, FileAttributes {2}, ShareMode {3}) -> {4}\r\n{5}",
				                 path, desiredAccess, fileAttributes, shareMode, result, e);
			}
			return result;
		}

		/// <summary>
		/// Rename and move share one callee, which gets both full paths; its code is returned, or
		/// -1 if it throws.
		/// </summary>
		public static int MacFUSEMoveItemAtPath(string source, string destination)
		{
			int result = -1;
			try
			{
				result = FileSystem().MacFUSE_RenameOrMoveFile(source, destination);
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSEMoveItemAtPath(Source {0}, Destination {1}) -> {2}\r\n{3}",
				                 source, destination, result, e);
			}
			return result;
		}

		/// <summary>
		/// Delegates to MacFUSE_DeleteFile; -1 comes back if that throws.
		/// </summary>
		public static int MacFUSERemoveItemAtPath(string path)
		{
			int result = -1;
			try
			{
				result = FileSystem().MacFUSE_DeleteFile(path);
			}
			catch(Exception e)
			{
				Logging.LogError("Facade.MacFUSERemoveItemAtPath(Path {0}) -> {1}\r\n{2}",
				                 path, result, e);
			}
			return result;
		}

		public static void DidMount(string path)
		{
		}

		/// <summary>
		/// When there is no user session, the unmount is ignored.
		/// </summary>
		public static void DidUnmount(string path)
		{
			// need to ensure that we abort if its doing a backup at the specified path
			// and let this error go back to the backup system, so it can do another backup in a new facility
			if(LanveVan.Startup.UserSession != null)
				LanveVan.Startup.UserSession.AbortBackupAtPath(path);
		}
		#endregion

		#region Configuration
		/// <summary>
		/// type goes through short to become a ConfigurationValueType. There is no try block here,
		/// so a config object that is not a MacClient.Configuration throws back to the caller.
		/// </summary>
		public static void SettingsInvalidateCache(int type, string username, string valueName)
		{
			// for some odd reason the user session seems to already kill itself
			if(LanveVan.Startup.UserSession != null)
				((MacClient.Configuration)LanveVan.Startup.UserSession.Config).InvalidateSettingCache((ConfigurationValueType)(short)type, username, valueName);
		}

		/// <summary>
		/// Drops the whole settings cache, whereas SettingsInvalidateCache targets one user and
		/// value name.
		/// </summary>
		public static void SettingsClearCache()
		{
			if(LanveVan.Startup.UserSession != null)
				((MacClient.Configuration)LanveVan.Startup.UserSession.Config).FlushCache();
		}

		public static void RebuildChangeStack()
		{
			if(LanveVan.Startup.UserSession != null)
			{
				// Skipped entirely when no session exists; the true flag is passed as it stands.
				LanveVan.Startup.UserSession.RebuildChangeStack(true);
			}
		}
		#endregion

		#region Cotrol Center
		/// <summary>
		/// Forces a full garbage collection on the calling thread.
		/// </summary>
		public static void GCCollect()
		{
			GC.Collect();
		}

		/// <summary>
		/// Returns a snapshot keyed by fixed lowercase names. With no session it returns an empty
		/// dictionary, not null, so readers must allow for missing keys.
		/// </summary>
		public static IDictionary<string, object> GetSummaryStats()
		{
			if(LanveVan.Startup.UserSession == null)
			{
				return new Dictionary<string, object>();
			}

			Dictionary<string, object> result = new Dictionary<string, object>();
			long totalBackupUploadSize, totalBackupUploadPosition, totalBriefcaseUploadSize, totalBriefcaseUploadPosition;
			int totalUploadCount, totalDownloadCount, totalBackupCount, totalBackupUploadCount;
			SyncState backupState, briefcaseState;

			// Both session queries run before any key is added, so an exception in either leaves
			// the caller with no partial dictionary.
			LanveVan.Startup.UserSession.GetSummaryStats(out totalBackupUploadPosition, out totalBackupUploadSize,
			                                                                   out totalBriefcaseUploadPosition, out totalBriefcaseUploadSize,
			                                                                   out totalUploadCount, out totalDownloadCount,
			                                                                   out totalBackupCount, out totalBackupUploadCount,
			                                                                   out backupState, out briefcaseState);

		    string rootPath;
		    DateTime? lastScan, nextScan;
			string currentDirectory;

            LanveVan.Startup.UserSession.StatusGetScanDetails(out rootPath, out lastScan, out nextScan, out currentDirectory);

			result.Add("backupUploadPosition", totalBackupUploadPosition);
			result.Add("backupUploadTotal", totalBackupUploadSize);
			result.Add("briefcaseUploadPosition", totalBriefcaseUploadPosition);
			result.Add("briefcaseUploadTotal", totalBriefcaseUploadSize);
			result.Add("uploadCount", totalUploadCount);
			result.Add("downloadCount", totalDownloadCount);
			result.Add("backupCount", totalBackupCount);
			result.Add("backupUploadCount", totalBackupUploadCount);
			// Sync states are sent as ints through short; for example, a state whose value is 2
			// arrives as 2.
			result.Add("backupState", (int)(short)backupState);
			result.Add("briefcaseState", (int)(short)briefcaseState);
            result.Add("rootpath", rootPath);
            // Scan times are converted to UTC when present, and a missing time is stored as a null
            // entry, not left out.
            result.Add("lastscan", lastScan.HasValue ? (DateTime?) lastScan.Value.ToUniversalTime() : null);
            result.Add("nextscan", nextScan.HasValue ? (DateTime?) nextScan.Value.ToUniversalTime() : null);
            result.Add("currentfolder", currentDirectory);

			return result;
		}

		public static void StatusMonitorUpdate()
		{
			LanveVan.Startup.StatusMonitorTimerUpdate();
		}

		/// <summary>
		/// Gives null when there is no status dialog or when the item is not a SyncObject, since
		/// the as-cast then passes null to the converter. UIController itself is not null-checked.
		/// </summary>
		public static IDictionary<string, object> BriefcaseUploadQueueItemAt(int index)
		{
			return LanveVan.Startup.UIController.StatusDialog != null ? __SyncObjectToDictionary(LanveVan.Startup.UIController.StatusDialog.OnGetBriefcaseUploadQueueItemAt(index) as SyncObject) : null;
		}

		public static IDictionary<string, object> BriefcaseDownloadQueueItemAt(int index)
		{
			return LanveVan.Startup.UIController.StatusDialog != null ? __SyncObjectToDictionary(LanveVan.Startup.UIController.StatusDialog.OnGetBriefcaseDownloadQueueItemAt(index) as SyncObject) : null;
		}

		public static IDictionary<string, object> BackupUploadQueueItemAt(int index)
		{
			return LanveVan.Startup.UIController.StatusDialog != null ? __SyncObjectToDictionary(LanveVan.Startup.UIController.StatusDialog.OnGetBackupUploadQueueItemAt(index) as SyncObject) : null;
        }

        public static IDictionary<string, object> LanTransferQueueItemAt(int index)
		{
			return LanveVan.Startup.UIController.StatusDialog != null ? __SyncObjectToDictionary(LanveVan.Startup.UIController.StatusDialog.OnGetLanTransferQueueItemAt(index) as SyncObject) : null;
		}

		/// <summary>
		/// Returns null unless the object is also an IDataTransferObject with a non-null path, so
		/// callers get null both for missing and for non-transfer items.
		/// </summary>
		private static IDictionary<string, object> __SyncObjectToDictionary(SyncObject syncObject)
		{
			Dictionary<string, object> result = null;

			if(syncObject != null)
			{
				IDataTransferObject transferObject = syncObject as IDataTransferObject;

				if(transferObject != null)
				{
					string direction = "None";
					// Up becomes "Up_Partial" for partial transfers or "Up" otherwise, Down
					// becomes "Down", and any other direction stays "None".
					switch(syncObject.Direction)
					{
						case SyncDirection.Up:
						{
							direction = transferObject.IsPartialTransfer ? "Up_Partial" : "Up";
							break;
						}
						case SyncDirection.Down:
						{
							direction = "Down";
							break;
						}
					}

					string path = transferObject.Path;
					if(path != null)
					{
						// Splits the path into folder and file name; for example, "/Docs/a.txt"
						// gives "/Docs" and "a.txt".
						string file_folder = System.IO.Path.GetDirectoryName(path);
						string filename = System.IO.Path.GetFileName(path);

						// show a pretty name if this is an EA file
						bool eaFile = filename.StartsWith("._");
						// Only the display name changes; for example, "._a.txt" gets the CleanName
						// "._a.txt Extended Attributes", while Name keeps the raw file name.
						string cleanName = eaFile ? string.Format("{0} Extended Attributes", filename) : filename;
						
						result = new Dictionary<string, object>()
						{
							{ "Direction", direction },
							{ "Name", filename },
							{ "CleanName", cleanName },
							{ "File_Folder", file_folder },
							{ "Size", transferObject.Size },
							{ "Bps", transferObject.CurrentBps },
							{ "Position", transferObject.CurrentPosition },
							{ "Complete", transferObject.PercentComplete },
							{ "UniqueID", syncObject.UniqueIdentifier }
						};
					}
				}
			}

			return result;
		}
		#endregion

		#region Startup Methods (Designed to remove Config dependency at some point)
		public static void MainStartAsync()
		{
			LanveVan.Startup.MainAsyncStart();
		}

		public static int VerifyUserAndPassword(string username, string password)
		{
			return LanveVan.Startup.VerifyUserAndPassword(username, password);
		}

		/// <summary>
		/// Both enums are narrowed to short for the host. The starting values are overwritten
		/// whenever VerifyAccount returns, because it fills them as out parameters.
		/// </summary>
		public static int StartupConnectWithUsernameAndPassword(string username, string password, out short accountStatusInt16, out short accountTypeInt16)
		{
			AccountStatus accountStatus = AccountStatus.Unknown;
			AccountType accountType = AccountType.Unregistered;

			int success = LanveVan.Startup.VerifyAccount(username, password, out accountStatus, out accountType);

			accountStatusInt16 = (short)accountStatus;
			accountTypeInt16 = (short)accountType;

			return success;
		}

		/// <summary>
		/// These startup checks turn Welcome flags into 1 or 0 and read Welcome without a null
		/// check.
		/// </summary>
		public static int StartupIsNewClientIdentRequired()
		{
			return LanveVan.Startup.Welcome.Dialog_NeedsClientIdent ? 1 : 0;
		}

		public static int StartupShouldRunIntegrityCheck()
		{
			return LanveVan.Startup.Welcome.Integrity ? 1 : 0;
		}

		public static int StartupShouldShowWelcomeOptions()
		{
			return LanveVan.Startup.Welcome.Dialog_ShowOptions ? 1 : 0;
		}

		public static int StartupShouldRunPresync()
		{
			// Inverted: when Dialog_NoPreSync is true, this returns 0, telling the host not to run
			// pre-sync.
			return LanveVan.Startup.Welcome.Dialog_NoPreSync ? 0 : 1;
		}

		public static string StartupVerifyAccountUpgradeUrl()
		{
			return LanveVan.Startup.VerifyAccountUpgradeURL();
		}
		public static string StartupWelcomeWebPortalUrl()
		{
			return LanveVan.Startup.GetWelcomeWebPortalURL();
		}
		public static string StartupSettingsUrl()
		{
			// Unlike the other Welcome readers, this one returns an empty string when Welcome is
			// null.
			return LanveVan.Startup.Welcome == null ? "" : LanveVan.Startup.Welcome.GetSettingsURL();
		}

		public static bool StartupMaintenanceMode()
		{
			// Reports false when either the session or its synchronisation handler is missing, so
			// it never throws for a missing session.
			bool result = false;
			if(LanveVan.Startup.UserSession != null)
			{
				if(LanveVan.Startup.UserSession.SynchronisationHandler != null)
				{
					result = LanveVan.Startup.UserSession.SynchronisationHandler.MaintenanceMode;
				}
			}

			return result;
		}

		/// <summary>
		/// Both of these use Welcome without a null check.
		/// </summary>
		public static string StartupMaintenanceDetailsUrl()
		{
			return LanveVan.Startup.Welcome.MaintenanceURL();
		}

		public static void StartupDidFinish()
		{
			LanveVan.Startup.Welcome.Finished();
		}
		#endregion

		public static void TimerTickCompleted()
		{
		}

		public static void SocketSetSocketOptionNOSIGPIPE(System.Net.Sockets.Socket socket)
		{
			// Passes the socket's native handle to the host.
			__SocketSetSocketOptionNOSIGPIPE(socket.Handle);
		}

		public static void ShowErrorDialog(string message, bool runIntegrityCheck)
		{
			// Maps true to 1 and false to 0 for the host's byte parameter.
			__ShowErrorDialog(message, runIntegrityCheck ? (byte)1 : (byte)0);
		}

		public static void AddConflict(Conflict conflict)
		{
		}

	}
}
