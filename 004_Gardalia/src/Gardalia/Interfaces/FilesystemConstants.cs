/*
 * Shared string and numeric constants. Every value except DOWNLOAD_CHUNK_SIZE repeats one declared
 * on FilesystemBase, so editing one copy leaves the other unchanged unless both are edited
 * together.
 */
namespace Gardalia.Interfaces
{
    public class FilesystemConstants
    {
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
        /// The int product 512 * 1024 is 524288, widened to long.
        /// </summary>
        public const long DOWNLOAD_CHUNK_SIZE = 512 * 1024; // 512kb
    }
}
