using System;
using System.IO;

namespace Gardalia.Interfaces
{
    public abstract class FilesystemBase : IRunnable
    {
        /// <summary>
        /// These values duplicate FilesystemConstants; keep the two sets identical when editing.
        /// </summary>
        public const string META_EXTENSION = ".ldmeta";
        public const string ONLINE_EXTENSION = ".ld";
        public const string PATH_MAP_FOLDER = "$LDMAP$";
        public const string PATH_BACKUP_FOLDER = "$LDBACK$";
        public const string PATH_TMP_FOLDER = "$LDTMP$";
        public const string PATH_LOG_FOLDER = "$LOGS$";
        public const int COPY_DATA_LENGTH = 35; // This is how many characters of (GUID)-(LD_ID) we suck in when we see a change
        public const int FS_TIMEOUT = 60000;
        public const string BACKUP_ROOT_ID = "11111111111111111111111111111111";
        public const string TEAM_FOLDER_ROOTID = "33333333333333333333333333333333";
        public const string USERS_ROOTID = "22222222222222222222222222222222";
        
        /// <summary>
        /// Expects a bare file or folder name. Folder names must match exactly, ignoring case,
        /// while metadata files match by extension only.
        /// </summary>
        public static bool IsSystemFile(string filename)
        {
            return string.Compare(GetExtensionSafe(filename), META_EXTENSION, true) == 0 || // Is metadata, or online info
                string.Compare(filename, PATH_MAP_FOLDER, true) == 0 ||     // Is the map folder
                string.Compare(filename, PATH_MAP_FOLDER, true) == 0 ||     //Not needed but in if we ever change the plugin below
                string.Compare(filename, PATH_LOG_FOLDER, true) == 0 ||     // Is the pluginlog folder
                string.Compare(filename, PATH_BACKUP_FOLDER, true) == 0 ||  // Is the backup folder
                string.Compare(filename, PATH_TMP_FOLDER, true) == 0;       // Is the tmp folder
        }

        /// <summary>
        /// Returns null instead of throwing for paths with invalid characters. The compare in
        /// IsSystemFile then treats the name as not matching.
        /// </summary>
        protected static string GetExtensionSafe(string path)
        {
            try
            {
                return Path.GetExtension(path);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public abstract string DriveLetter { get; }

        public abstract void NotifyFileChanged(string path);
        public abstract void NotifyFileAdded(string path);
        public abstract void NotifyFileRemoved(string path);
        public abstract void NotifyFileMoved(string oldname, string newname);
        public abstract void ReleaseUnusedFiles();
        public abstract void UpdateDriveLetter();

        public abstract void Start();
        public abstract void Stop();
        public abstract bool Running { get; }
        public event Action<bool> OnComplete;
    }
}
