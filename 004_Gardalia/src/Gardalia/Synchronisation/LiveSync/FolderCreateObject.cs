/*
 * Runs FileCreateObject's create steps unchanged for a folder, replacing only the progress text
 * with a creating-folder string holding the folder's name once _file is set, and the log name.
 */
using Gardalia.Interfaces;
using Gardalia.Data;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.LiveSync
{
    public class FolderCreateObject : FileCreateObject
    {
        private const string LOGNAME = "FolderCreateObject";

		#region Constructors

		public FolderCreateObject(IUserSession session, string fileid) : base(session, fileid) { }

		#endregion

		#region Abstract Properties

		public override string DisplayName
		{
			get { return _file == null ? null : string.Format(GetResourceString("Sync_CreatingFolder"), _file.Name); }
		}

		#endregion

		public override string LogName
		{
			get { return LOGNAME; }
		}
	}
}
