/*
 * Down-sync job that deletes a local folder. It keeps the delete behaviour of
 * DownSyncFileDeleteObject and overrides only the folder-specific display text, the Down direction
 * and the log name.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Scanner;
using Gardalia.Notifications;
using Gardalia.Synchronisation;

namespace Gardalia.Synchronisation.DownSync
{
	/// <summary>
	/// DownSyncFolderDeleteObject.
	/// </summary>
	public class DownSyncFolderDeleteObject : DownSyncFileDeleteObject
	{
		private const string LOGNAME = "DownSyncFolderDeleteObject";

		public DownSyncFolderDeleteObject(IUserSession session, FileId fileid)
			: base(session, fileid)
		{
		}

		public override string DisplayName
		{
			// A null name gives a null display name instead of a formatted message.
			get { return _displayname == null ? null: String.Format(GetResourceString("Sync_DeletingFolder"), _displayname); }
		}

		public override SyncDirection Direction
		{
			get { return SyncDirection.Down; }
		}

		//Used for logging
		public override string LogName { get { return LOGNAME; } }
	}
}
