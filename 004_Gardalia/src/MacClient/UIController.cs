/*
 * Supplies the client's dialogs to shared code through the IUIController interface. Message and
 * error boxes are not drawn here: each one sends a request through ResponseHandler that carries a
 * title and a message. The other dialogs are built on demand, except the status dialog, which is
 * one instance reused for every request.
 */
using Gardalia.Objects;
using Gardalia.Interfaces;
using Gardalia.Exceptions;
using MacClient.UI;
using MacClient;
using Gardalia.Mac;

namespace MacClient
{
    partial class UIController : Gardalia.Interfaces.IUIController
    {
        /// <summary>
        /// Created with the controller and then shared: StatusDialog and GetDetailsStatusDialog
        /// both return this same instance, so state set through one is seen through the other.
        /// </summary>
        private readonly StatusMonitorDialog _statusMonitorDialog = new StatusMonitorDialog();

        public StatusMonitorDialog StatusDialog
        {
            get
            {
                return _statusMonitorDialog;
            }
        }

        public UIController()
        {

        }

        public void CloseApplicationWindows()
        {

        }

        public Gardalia.Interfaces.IIntegrityCheckDialog GetIntegrityCheckDialog(bool continuing, Gardalia.Interfaces.IUserSession userSession)
        {
            var dialog = new IntegrityCheckDialog(continuing);

            // The window is shown before the dialog is returned, so callers get a dialog that is
            // already visible.
            dialog.ShowWindow();

            return dialog;
        }

        public GardaliaDialogResult ShowMessageBox(string text, string title, GardaliaMessageBoxButtons buttons, GardaliaMessageBoxIcon icons)
        {
            // ResponseHandler calls run in a fixed order: start a request of the given type, set
            // the named title and message arguments, execute, then mark it completed. The other
            // overload and ShowClientIdentErrorDialog use the same sequence and the same request
            // type.
            ResponseHandler.ResponseStart(ResponseType.eShowClientIdentError, 0);
            ResponseHandler.ResponseSetArgument("title", title);
            ResponseHandler.ResponseSetArgument("message", text);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
            // The result is Cancel on every call, whatever the request does.
            return GardaliaDialogResult.Cancel;
        }

        public GardaliaDialogResult ShowMessageBox(string text, string title)
        {
            ResponseHandler.ResponseStart(ResponseType.eShowClientIdentError, 0);
            ResponseHandler.ResponseSetArgument("title", title);
            ResponseHandler.ResponseSetArgument("message", text);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
            return GardaliaDialogResult.Cancel;
        }

        public Gardalia.Interfaces.IStatusMonitorDialog GetDetailsStatusDialog(string username, string driveLetter, bool showHashing, bool hasLDrive, bool enableP2P, bool enableBackup, bool showStatusPanes, string baseDomain)
        {
            return _statusMonitorDialog;
        }

        public Gardalia.Interfaces.IUpdateAvailableDialog GetUpdateAvailable(string newVersion, bool minimum)
        {
            return new UpdateAvailableDialog(newVersion, minimum);
        }

        public void ShowClientIdentErrorDialog(string message, string title = null, bool waitForClose = true)
        {
            ResponseHandler.ResponseStart(ResponseType.eShowClientIdentError, 0);
            ResponseHandler.ResponseSetArgument("title", title);
            ResponseHandler.ResponseSetArgument("message", message);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }

        public Gardalia.Interfaces.IDialog GetInvalidAccountError(Account acc, string basedomain, int failcount)
        {
            return new InvalidAccountErrorDialog(acc, basedomain);
        }
    }
}
