/*
 * Reuses every step of FileRenameObject's upload of item details and reply handling, changing only
 * the progress text to a moving-folder string with the folder's name and the log name.
 */
using Gardalia.Interfaces;
using Gardalia.Data;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.LiveSync
{
    public class FolderMoveObject : FileRenameObject
    {
        private const string LOGNAME = "FolderMoveObject";

		#region Constructors

		public FolderMoveObject(IUserSession session, string fileid) : base(session, fileid) {}

		#endregion

		#region Overrides

		public override string DisplayName
		{
			get { return _file == null ? null : string.Format(GetResourceString("Sync_MovingFolder"), _file.Name); }
		}

		#endregion

		public override string LogName
		{
			get { return LOGNAME; }
		}
	}
}
