/*
 * Down-sync job that creates a local folder. It keeps the create behaviour of
 * DownSyncFileCreateObject and overrides only the display text, the Down direction and the log
 * name. The tree rebuild and the pre-sync pass queue it for non-file items they could not create.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Scanner;
using Gardalia.Notifications;
using Mono.Unix;
using Gardalia.Synchronisation;

namespace Gardalia.Synchronisation.DownSync
{
	/// <summary>
	/// DownSyncFolderCreateObject.
	/// </summary>
	public class DownSyncFolderCreateObject : DownSyncFileCreateObject
	{
		private const string LOGNAME = "DownSyncFolderCreateObject";

		public DownSyncFolderCreateObject(IUserSession session, FileId fileid)
			: base(session, fileid)
		{
		}
		
		public DownSyncFolderCreateObject(IUserSession session, FileId fileid, bool forceUndelete)
			:base(session, fileid, forceUndelete)
		{
		}

		public override string DisplayName
		{
			// Returns null while _displayname is null, rather than formatting a message with no
			// name.
			get { return _displayname == null ? null : String.Format(GetResourceString("Sync_CreatingFolder"), _displayname); }
		}

		public override SyncDirection Direction
		{
			get { return SyncDirection.Down; }
		}

		//Used for logging
		public override string LogName { get { return LOGNAME; } }
	}
}
