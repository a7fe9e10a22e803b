/*
 * Reuses every step of FileRenameObject's upload of item details and reply handling, changing only
 * the progress text to a renaming-folder string with the folder's name, and the log name.
 */
using Gardalia.Interfaces;
using Gardalia.Data;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.LiveSync
{
    public class FolderRenameObject : FileRenameObject
    {
        private const string LOGNAME = "FolderRenameObject";

		#region Constructors

		public FolderRenameObject(IUserSession session, string fileid) : base(session, fileid) {}

		#endregion

		#region Overrides

		public override string DisplayName
		{
			get { return _file == null ? null : string.Format(GetResourceString("Sync_RenamingFolder"), _file.Name); }
		}

		#endregion

		public override string LogName
		{
			get { return LOGNAME; }
		}
	}
}
