/*
 * Down-sync job that updates a local folder. Its constructors pass the session, the file id and
 * the optional ForceUpdate and checkParent flags unchanged to DownSyncFileUpdateObject. It
 * overrides only the display text, the Down direction and the log name.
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
	/// DownSyncFolderUpdateObject.
	/// </summary>
	public class DownSyncFolderUpdateObject : DownSyncFileUpdateObject
	{
		private const string LOGNAME = "DownSyncFolderUpdateObject";

		public DownSyncFolderUpdateObject(IUserSession session, FileId fileid)
			: base(session, fileid)
		{
		}

		public DownSyncFolderUpdateObject(IUserSession session, FileId fileid, bool ForceUpdate)
			: base(session, fileid, ForceUpdate)
		{
		}

		/// <summary>
		/// Both flags reach the base unchanged, so the base alone decides how they affect the
		/// update.
		/// </summary>
		public DownSyncFolderUpdateObject(IUserSession session, FileId fileid, bool ForceUpdate, bool checkParent)
			: base(session, fileid, ForceUpdate, checkParent)
		{
		}

		public override string DisplayName
		{
			get { return _displayname == null ? null: String.Format(GetResourceString("Sync_UpdatingFolder"), _displayname); }
		}

		public override SyncDirection Direction
		{
			get { return SyncDirection.Down; }
		}

		//Used for logging
		public override string LogName { get { return LOGNAME; } }
	}
}
