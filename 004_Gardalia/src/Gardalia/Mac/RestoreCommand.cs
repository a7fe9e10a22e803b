/*
 * Serves restore commands by dispatching on the CommandType fixed at construction and forwarding
 * parameters to the shared RestoreManager. Integer flags from the caller become booleans. Most
 * cases assume a RestoreManager already exists, and only the credential check starts one when it
 * is missing. Listing backup computers first applies the localisation culture the caller reports.
 */
using System.Globalization;

namespace Gardalia.Mac {
    public class RestoreCommand: Command {
        private CommandType commandType;
        
        public RestoreCommand(CommandType type) {
            commandType = type;
        }
        
        public override int Execute()
        {
            switch (commandType)
            {
            case CommandType.eGetBackupComputerList:
                // Runs before GetComputerList, so the localisation culture is set when the list is
                // produced.
                SetupRestoreCulture();
                LanveVan.Startup.RestoreManager.GetComputerList();
                break;
            case CommandType.eGetBackupComputerDirectoryListing:
                string computerIdentifier = (string) parameters["identifier"];
                LanveVan.Startup.RestoreManager.GetBackupComputerDirectoryListing(computerIdentifier);
                break;
            case CommandType.eRestoreManagerSetShowDeleted:
                int show = (int)parameters["val"];
                // Zero maps to false and any non-zero value to true.
                LanveVan.Startup.RestoreManager.SetShowDeleted(show== 0 ? false : true);
                break;
            case CommandType.eRestoreItem:
                string identifier = (string)parameters["identifier"];
                string name = (string)parameters["Name"];
                string path = (string)parameters["Path"];
                string destination = (string)parameters["destination"];
                string dataid = (string)parameters["dataid"];

                int deleted = (int)parameters["Deleted"];
                int uploaded = (int)parameters["Uploaded"];

                // Deleted and Uploaded follow the same rule: 0 is false and any other value is
                // true, so 2 counts as true.
                LanveVan.Startup.RestoreManager.StartRestoreItem(identifier, name, path, destination, dataid, (deleted == 0 ? false : true), uploaded == 0 ? false : true);
              
                break;

            case CommandType.eRestoreFolder:

                string folderIdentifier = (string)parameters["identifier"];
                string folderName = (string)parameters["Name"];
                string folderPath = (string)parameters["Path"];
                string folderDestination = (string)parameters["destination"];
                // The conflict mode is passed through as a raw int for RestoreManager to
                // interpret.
                int conflictMode = (int) parameters["conflictmode"];
                bool promptforerrors = false;
                // Unlike the other flags, only exactly 1 turns error prompting on, so 2 leaves it
                // off.
                if((int)parameters["prompterrors"] == 1)
                {
                    promptforerrors = true;
                }
                LanveVan.Startup.RestoreManager.StartRestoreFolder(folderIdentifier, folderName, folderPath, folderDestination, conflictMode, promptforerrors);
                break;

            case CommandType.eRestoreReportCount:
                // The only case with a non-zero result: the manager's report count.
                return LanveVan.Startup.RestoreManager.GetRestoreReportCount();

            case CommandType.eRestoreHandleFileConflict:
                int conflictHandleMode = (int)parameters["index"];
                LanveVan.Startup.RestoreManager.HandleFileConflict(conflictHandleMode);
                break;

            case CommandType.eRestoreHandleFileError:
                int errorHandleAction = (int)parameters["index"];
                LanveVan.Startup.RestoreManager.HandleFileError(errorHandleAction);
                break;

            case CommandType.eHandleRestoreCancel:
                int typeToCancel = (int)parameters["type"];
                LanveVan.Startup.RestoreManager.HandleRestoreCancel(typeToCancel);
                break;
            case CommandType.eRestoreGetFileVersions:

                string versionIdentifier = (string)parameters["identifier"];
                string versionName = (string)parameters["Name"];
                string versionPath = (string)parameters["Path"];
                LanveVan.Startup.RestoreManager.GetFileVersions(versionIdentifier, versionName, versionPath);

                break;
            case CommandType.eRestoreCheckCredentials:
                // Starts from the session's stored credentials and replaces each one only with a
                // present, non-empty parameter, so an empty password parameter keeps the stored
                // password. Reading Config requires a running user session.
                string username = LanveVan.Startup.UserSession.Config.Username;
                string password = LanveVan.Startup.UserSession.Config.Password;
                if (parameters.ContainsKey("username") && !string.IsNullOrEmpty((string)parameters["username"]))
                   username = (string)parameters["username"];
                if (parameters.ContainsKey("password") && !string.IsNullOrEmpty((string)parameters["password"]))
                   password = (string)parameters["password"];
                // The only case that starts the RestoreManager on demand.
                if (LanveVan.Startup.RestoreManager == null)
                    LanveVan.Startup.StartRestoreManager();
                LanveVan.Startup.RestoreManager.CheckCredentials(username, password);
                break;
            }
            return 0;
        }
        
        /// <summary>
        /// Only the report item at a given index has an array result; every other type gives null.
        /// </summary>
        public override string[] ExecuteArrayResponse() {
            
            switch(this.commandType) {
                case CommandType.eRestoreReportItemAtIndex: {
                    int index = (int)parameters["index"];
                    return LanveVan.Startup.RestoreManager.GetRestoreReportItemAtIndex(index);
                }
            }
            
            return null;
        }
        
        public override string ExecuteStringResponse() {
        
            // Only the report statistics have a string result; every other type gives null.
            switch(this.commandType) {
                case CommandType.eRestoreReportStatistics: {
                    return LanveVan.Startup.RestoreManager.GetRestoreReportStatistics();
                }
            }
            return null;
        }
        
        /// <summary>
        /// Asks the caller for its culture name through a response round trip, logs it, and sets it
        /// on the localisation manager. new CultureInfo throws for a name it does not recognise.
        /// </summary>
        private void SetupRestoreCulture()
        {
            ResponseHandler.ResponseStart(ResponseType.eGetCurrentCultureInfo, 0);
            string cultureInfo = ResponseHandler.ResponseExecuteString();
            ResponseHandler.ResponseExecuteCompleted();
            
            Logging.LogNormal("MAC world says the restore culture is: {0}", cultureInfo);
            
            RestoreUI.Localisation.LocalisationManager.SetCulture(new CultureInfo(cultureInfo));
        }
    }
}
