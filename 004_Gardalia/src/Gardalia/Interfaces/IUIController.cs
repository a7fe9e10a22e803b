/*
 * Declares the factory through which code obtains user-interface components: each Get method
 * returns a dialog interface configured from its arguments, while the ShowMessageBox overloads and
 * ShowClientIdentErrorDialog display directly and CloseApplicationWindows closes the application
 * windows.
 */
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    //
    // Summary:
    //     Interface to provide instances of User Interface components
    public interface IUIController
    {
        // Summary:
        //     Closes the application windows.
        void CloseApplicationWindows();

        IMiniStatusDialog GetMiniStatusDialog(bool allowBackup, bool enableBackup, bool allowBriefcase, bool hasLDrive, bool canUpgrade);
        IIntegrityCheckDialog GetIntegrityCheckDialog(bool continuing, IUserSession userSession);
        GardaliaDialogResult ShowMessageBox(string text, string title, GardaliaMessageBoxButtons buttons, GardaliaMessageBoxIcon icons);
        /// <summary>
        /// This overload takes no buttons or icon arguments, so which ones appear is left to the
        /// implementation.
        /// </summary>
        GardaliaDialogResult ShowMessageBox(string text, string title);
        IStatusMonitorDialog GetDetailsStatusDialog(string username, string driveLetter, bool showHashing, bool hasLDrive, bool enableP2P, bool enableBackup, bool showStatusPanes, string baseDomain);
        IManageBackupsDialog GetManageBackupsDialog(IUserSession userSession, IBackupSetProxy backupSetProxy, string driveLetter, string[] paths);
        IAddCommentDialog GetAddCommentDialog();
        IViewCommentsDialog GetViewCommentsDialog();
        IUpdateAvailableDialog GetUpdateAvailable(string newVersion, bool minimum);
        /// <summary>
        /// By default title is null and waitForClose is true.
        /// </summary>
        void ShowClientIdentErrorDialog(string message, string title = null, bool waitForClose = true);

        /// <summary>
        /// Returns the general IDialog rather than a specialised dialog interface, and takes the
        /// account, base domain and fail count.
        /// </summary>
        IDialog GetInvalidAccountError(Account acc, string basedomain, int failcount);
        IShareDialog GetShareDialog(GardaliaFileData[] files, string shareformat, string username, string basedomain, string sharingsubdomain, bool isInTeamFolder, bool IsBusinessUser);
    }
}
