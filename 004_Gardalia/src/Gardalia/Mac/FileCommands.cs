/*
 * Answers whether a file path is ready for upload, reporting 1 or 0 through Execute; other command
 * types and the string response give fixed defaults.
 */
using Gardalia.Objects;
using Gardalia.WebServices;
using LanveVan.Objects;
using LanveVan.Classes;

namespace Gardalia.Mac {
    public class FileCommands : Command {
        private CommandType commandType;

        public FileCommands(CommandType type) {
            commandType = type;
        }

        public override int Execute() {
            switch (commandType) {
                case CommandType.eIsFileUploadable:
                    return IsFileUploadable();
            }

            return 0;
        }

        public override string ExecuteStringResponse() {
            return "Unimplemented";
        }

        public int IsFileUploadable() {
            string filename = (string) parameters["filename"];

            GardaliaFileData fileData = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(filename);

            if (fileData != null) {
                // Both must hold: a file whose change log lists a content change but whose hash is
                // still empty returns 0, as does a path with no metadata record.
                if (fileData.ChangeLogContains(ChangeType.Contents) && !string.IsNullOrEmpty(fileData.Hash)) {
                    return 1;
                }
            }

            return 0;
        }
    }
}
