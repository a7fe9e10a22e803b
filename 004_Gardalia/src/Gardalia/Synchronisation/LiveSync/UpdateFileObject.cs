/*
 * Reuses every step of FileRenameObject's upload of item details and reply handling, changing only
 * the progress text to an updating-file string with the file's name, and the log name.
 */
using Gardalia.Interfaces;
using Gardalia.Data;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.LiveSync
{
    public class UpdateFileObject : FileRenameObject
    {
        private const string LOGNAME = "UpdateFileObject";

		#region Constructors

		public UpdateFileObject(IUserSession session, string fileid) : base(session, fileid) {}

		#endregion

		#region Abstract Properties

		public override string DisplayName
		{
			get { return _file == null ? null : string.Format(GetResourceString("Sync_UpdatingFile"), _file.Name); }
		}

		#endregion

		public override string LogName
		{
			get { return LOGNAME; }
		}
	}
}
