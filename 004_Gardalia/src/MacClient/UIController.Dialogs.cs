using Gardalia.Objects;
using Gardalia.Interfaces;

namespace MacClient
{
    /// <summary>
    /// The dialogs the native application draws itself: it asks for their data through the
    /// commands (eShareFiles, eAddFileComment, eRetrieveFileComments, eCreateBackupSetProxy …), so
    /// the core has no window of its own for them and hands back none.
    /// </summary>
    partial class UIController
    {
        public IMiniStatusDialog GetMiniStatusDialog(bool allowBackup, bool enableBackup, bool allowBriefcase, bool hasLDrive, bool canUpgrade)
        {
            return null;
        }

        public IManageBackupsDialog GetManageBackupsDialog(IUserSession userSession, IBackupSetProxy backupSetProxy, string driveLetter, string[] paths)
        {
            return null;
        }

        public IAddCommentDialog GetAddCommentDialog()
        {
            return null;
        }

        public IViewCommentsDialog GetViewCommentsDialog()
        {
            return null;
        }

        public IShareDialog GetShareDialog(GardaliaFileData[] files, string shareformat, string username, string basedomain, string sharingsubdomain, bool isInTeamFolder, bool IsBusinessUser)
        {
            return null;
        }
    }
}
