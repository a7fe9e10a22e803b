/*
 * Brings a local SQLite metadata database up to schema version 7 by reading its stored version
 * number and applying one migration step at a time. Start runs DoUpdates on the caller's thread,
 * and DoUpdates loops between GetCurrentVersion and an UpdateFromVersion method. Each of those
 * methods opens its own connection and commits its changes together with the new version number in
 * one transaction. Progress text goes through UpdateStatus to an optional IFileProgress sink, and
 * log lines go to an optional logger. The result is reported through Success and OnComplete, and
 * Stop waits on an event that Start signals when it ends.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Gardalia.Interfaces;

namespace Gardalia.Factory.Windows.Metadata.SQLite
{
    /// <summary>
    /// Runs the schema migration once per Start call and reports the outcome through Success and
    /// OnComplete.
    /// </summary>
    public class SQLiteDBUpdater : ISQLiteDBUpdater, IRunnable, ILogName
    {
        #region Member Vars
        private readonly IConfiguration _config;
        private readonly ILocalisationManager _localisationManager;
        /// <summary>
        /// Guards _status so that swapping the sink in the Status setter and sending a message in
        /// UpdateStatus do not interleave.
        /// </summary>
        private readonly object statusLock = new object();
        private IFileProgress _status;
        /// <summary>
        /// Keeps the most recent progress text so that a sink attached mid-run can be shown the
        /// current stage at once.
        /// </summary>
        private string laststatus = "";
        /// <summary>
        /// Built lazily by DatabaseConnectionString and then reused for every connection.
        /// </summary>
        private string _databaseConnectionString;
        private readonly string _databaseFilePath;
        private readonly ILogger _logger;
        /// <summary>
        /// Starts signalled, so a Stop call before any Start returns at once instead of waiting out
        /// its timeout.
        /// </summary>
        private readonly ManualResetEvent _finished = new ManualResetEvent(true);
        #endregion

        #region Constructors
        public SQLiteDBUpdater(IConfiguration config, ILogger logger, ILocalisationManager localisationManager)
        {
            _config = config;
            // The database file sits at CacheFolder\LDFolderName\CacheName\$LDMAP$\data.dat, with
            // each segment taken from the configuration. The path is fixed here, so the cached
            // connection string stays valid for the object's lifetime.
            _databaseFilePath = Path.Combine(Path.Combine(Path.Combine(Path.Combine(config.CacheFolder, config.LDFolderName), config.CacheName), "$LDMAP$"), "data.dat");
            _logger = logger;
            _localisationManager = localisationManager;
        }
        #endregion

        #region Properties
        public IFileProgress Status
        {
            get { return _status; }
            // Assigning a sink replays laststatus into it under the lock, so a sink set partway
            // through a migration shows the current step rather than staying blank until the next
            // message.
            set
            {
                lock (statusLock)
                {
                    _status = value;
                    if (_status != null)
                        _status.SetFilename(laststatus);
                }
            }
        }

        internal string DatabaseConnectionString
        {
            get
            {
                // Built on first use from the fixed file path. The SQLite options turn off fsync
                // waits, truncate the rollback journal instead of deleting it, hold the file lock
                // for the whole connection and keep temporary tables in memory.
                return _databaseConnectionString ?? (_databaseConnectionString =
                                                     string.Format(
                                                         "Data Source={0};synchronous=Off;Journal_Mode=TRUNCATE;locking_mode=EXCLUSIVE;temp_store=MEMORY",
                                                         _databaseFilePath));
            }
        }
        #endregion

        #region Private Methods
        private string RetrieveResource(string name)
        {
            return _localisationManager.GetString(name);
        }

        /// <summary>
        /// Re-reads the stored version on each pass, because every step commits its own new version
        /// number. Example: starting at 3, the loop runs Three (to 4), Four (to 5), Five (to 6) and
        /// Six (to 7), then exits with Success true. Version 1 goes straight to 3. A version of 7
        /// or more skips the loop and still sets Success. Any exception, including the default case
        /// for an unknown version, is only logged, so Success stays false.
        /// </summary>
        private void DoUpdates()
        {
            try
            {
                short dbVersion;
                while ((dbVersion = GetCurrentVersion()) < 7)
                {
                    UpdateStatus(RetrieveResource("DBUpdater_Checking"));
                    LogEvent("Current version is: " + dbVersion);

                    switch (dbVersion)
                    {
                        // Version 0 waits ten seconds and leaves without setting Success, so Start
                        // reports false for this run.
                        case 0:
                            Thread.Sleep(10000);
                            return;
                        case 1:
                            UpdateFromVersionOne();
                            break;
                        case 2:
                            UpdateFromVersionTwo();
                            break;
                        case 3:
                            UpdateFromVersionThree();
                            break;
                        case 4:
                            UpdateFromVersionFour();
                            break;
                        case 5:
                            UpdateFromVersionFive();
                            break;
                        case 6:
                            UpdateFromVersionSix();
                            break;
                        default:
                            throw new Exception("No upgrade route for DBVersion: " + dbVersion);
                    }
                }

                // Success is set only after every step has committed. Start clears it before each
                // run, so a later failed run reports false.
                Success = true;
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds the Files table, because SQLite's ALTER TABLE cannot change a column's type or
        /// add a table constraint. The new table is filled from the old one, the old one is dropped
        /// and the new one is renamed into its place. Settings and TeamFolderMappings are then
        /// added, and the version is set straight to 3. All of this shares one transaction, so any
        /// failure rolls back to the untouched version-1 file.
        /// </summary>
        private void UpdateFromVersionOne()
        {
            LogEvent("Updating from version 1 to 3");
            using (var conn = new SQLiteConnection(DatabaseConnectionString))
            {
                conn.Open();

                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        UpdateStatus(RetrieveResource("DBUpdater_Altering"));
                        LogEvent("Dropping Files_New if exists");
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // Clears out a Files_New left behind by an earlier attempt that failed
                            // before its rename, so the CREATE below does not fail.
                            command.CommandText = "DROP TABLE IF EXISTS Files_New";
                            command.ExecuteNonQuery();
                        }

                        //Create new files table
                        LogEvent("Creating Files_New table");
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // Deleted becomes a bigint and joins ParentId and FileName in the
                            // unique constraint. As a result, a live row (Deleted 0) and deleted
                            // rows with distinct Deleted values can share the same name in one
                            // folder.
                            command.CommandText = "CREATE TABLE Files_New(Id guid primary key not null,ParentId guid not null, FileName nvarchar(255) not null collate nocase, Duplicate bit not null, RowVersion binary(8) not null, Type smallint not null, Downloading bit not null, Online bit not null, Readonly bit not null, Hidden bit not null, Temporary bit not null, Uploading bit not null, Deleted bigint not null, DontTransfer bit not null, Backup bit not null, DownloadPref smallint not null, ShareId bigint not null, ShareType smallint not null, Size bigint not null, Hash char(64) null, DataId bigint not null, Checksum bigint not null, ModifiedDate bigint not null, CreationDate bigint not null, LastAccessDate bigint not null, CONSTRAINT Files_Unique_Constraint UNIQUE (ParentId, FileName, Deleted))";
                            command.ExecuteNonQuery();
                        }

                        UpdateStatus(RetrieveResource("DBUpdater_Converting"));
                        LogEvent("Copying data into Files_New");
                        //Populate new table
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // The INSERT has no column list, so the SELECT must name the columns
                            // in exactly the order Files_New declares them. Old rows with Deleted
                            // = 1 take the @date value and all others take 0. Every deleted row
                            // gets the same @date, so two deleted rows with equal ParentId and
                            // FileName would break the unique constraint and roll back the whole
                            // step.
                            command.CommandText = "INSERT INTO Files_New SELECT Id, ParentId, FileName, Duplicate, RowVersion, Type, Downloading, Online, Readonly, Hidden,Temporary, Uploading, CASE WHEN Deleted = 1 THEN @date ELSE 0 END, DontTransfer, Backup, DownloadPref, ShareId, ShareType, Size, Hash, DataId, Checksum,ModifiedDate, CreationDate, LastAccessDate FROM Files";
                            // Stores the current time as a Windows file-time count, which fits the
                            // bigint Deleted column.
                            command.Parameters.AddWithValue("@date", DateTime.Now.ToFileTimeUtc());
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Dropping old Files table");
                        //Drop table
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "DROP TABLE Files";
                            command.ExecuteNonQuery();
                        }

                        UpdateStatus(RetrieveResource("DBUpdater_Altering"));

                        LogEvent("Renaming Files_new to Files");
                        //Rename new table
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // The rename comes after the old Files is dropped, since SQLite
                            // refuses to rename onto a name that is still in use.
                            command.CommandText = "ALTER TABLE Files_New RENAME TO Files";
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Creating index");
                        //Create index
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // The index follows the order ParentId, Deleted, Type descending,
                            // FileName ascending, so a single folder's live entries can be read
                            // from the index in that order.
                            command.CommandText =
                                "CREATE INDEX IX_FILES_LIST ON Files(ParentID, Deleted, Type DESC, FileName ASC)";
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Creating settings table");
                        //Create new settings table
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "create table Settings(Name nvarchar(1000), Value nvarchar(1000))";
                            command.ExecuteNonQuery();
                            // Seeds the rootid setting with a fixed value. The same row is written
                            // in UpdateFromVersionTwo.
                            command.CommandText = "INSERT INTO Settings VALUES('rootid','00000000000000000000000000000000')";
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Creating TeamFolderMappings table");
                        //Create new Team Folder Mappings table
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "CREATE TABLE TeamFolderMappings(FileId guid not null, Permission smallint not null)";
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Updating version");
                        //Update version number
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // Sets every row of Version, and the next pass of the DoUpdates loop
                            // reads this value back.
                            command.CommandText = "Update Version SET versionnumber = 3";
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        // Rolls back, then rethrows so that DoUpdates logs the error and the
                        // version stays unchanged for the next run.
                        if (transaction != null)
                            transaction.Rollback();
                        throw;
                    }

                    // The vacuum runs only after the commit, because SQLite does not allow VACUUM
                    // inside a transaction. It reclaims the space freed by dropping the old Files
                    // table.
                    UpdateStatus(RetrieveResource("DBUpdater_Compacting"));
                    LogEvent("Running Vacuum");
                    //Now we want to run vacuum
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = "vacuum;";
                        command.ExecuteNonQuery();
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Adds only the Settings and TeamFolderMappings tables, the same as the tail of the
        /// version-1 step, and moves the version to 3. Files is left as it is.
        /// </summary>
        private void UpdateFromVersionTwo()
        {
            LogEvent("Updating from version 2 to 3");
            using (var conn = new SQLiteConnection(DatabaseConnectionString))
            {
                conn.Open();

                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        UpdateStatus(RetrieveResource("DBUpdater_Altering"));

                        LogEvent("Creating settings table");
                        //Create new settings table
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "create table Settings(Name nvarchar(1000), Value nvarchar(1000))";
                            command.ExecuteNonQuery();
                            command.CommandText = "INSERT INTO Settings VALUES('rootid','00000000000000000000000000000000')";
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Creating TeamFolderMappings table");
                        //Create new Team Folder Mappings table
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "CREATE TABLE TeamFolderMappings(FileId guid not null, Permission smallint not null)";
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Updating version");
                        //Update version number
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "Update Version SET versionnumber = 3";
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        if (transaction != null)
                            transaction.Rollback();
                        throw;
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// A single ALTER adds FullChecksum. SQLite requires a non-null default when a NOT NULL
        /// column is added, so existing rows get 0.
        /// </summary>
        void UpdateFromVersionThree()
        {
            LogEvent("Updating from version 3 to 4");
            using (var conn = new SQLiteConnection(DatabaseConnectionString))
            {
                conn.Open();

                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        UpdateStatus(RetrieveResource("DBUpdater_Altering"));
                        LogEvent("Updating table structure");
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "ALTER TABLE Files ADD COLUMN FullChecksum bigint not null default(0)";
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Updating version");
                        //Update version number
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "Update Version SET versionnumber = 4";
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        if (transaction != null)
                            transaction.Rollback();
                        throw;
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Adds the LocalBackupExclusions table, with extension matched case-insensitively, and
        /// then moves the version to 5.
        /// </summary>
        private void UpdateFromVersionFour()
        {
            LogEvent("Updating from version 4 to 5");
            using (var conn = new SQLiteConnection(DatabaseConnectionString))
            {
                conn.Open();

                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        UpdateStatus(RetrieveResource("DBUpdater_Altering"));
                        LogEvent("Adding new table");
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "CREATE TABLE LocalBackupExclusions(extension varchar(50) not null collate nocase, description varchar(1024), issystem bit not null, localisationkey varchar(255));";
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Updating version");
                        //Update version number
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "Update Version SET versionnumber = 5";
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        if (transaction != null)
                            transaction.Rollback();
                        throw;
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Adds the Encrypted column to Files with a default of 0 for existing rows, which the NOT
        /// NULL rule needs, and then moves the version to 6.
        /// </summary>
        private void UpdateFromVersionFive()
        {
            LogEvent("Updating from version 5 to 6");
            using (var conn = new SQLiteConnection(DatabaseConnectionString))
            {
                conn.Open();

                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        UpdateStatus(RetrieveResource("DBUpdater_Altering"));

                        LogEvent("Altering files table");
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "ALTER TABLE Files ADD COLUMN Encrypted int not null default(0)";
                            command.ExecuteNonQuery();
                        }

                        LogEvent("Updating version");
                        //Update version number
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "Update Version SET versionnumber = 6";
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        if (transaction != null)
                            transaction.Rollback();
                        throw;
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Makes no schema change. It adjusts the configuration and then moves the version to 7.
        /// </summary>
        private void UpdateFromVersionSix()
        {
            LogEvent("Updating from version 6 to 7");
            using (var conn = new SQLiteConnection(DatabaseConnectionString))
            {
                conn.Open();

                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // Unlike the other steps, this message is a literal and not a localised
                        // resource.
                        UpdateStatus("Updating v2 configuration");
                        // The base domain is reset only when BrandID is 15 and the current value
                        // differs from the default. Once reset, a later run finds the condition
                        // false and leaves the configuration alone.
                        if (_config.BrandID == 15 &&
                            _config.BaseDomain != _config.DefaultBaseDomain)
                        {
                            // This configuration write happens outside the database transaction. A
                            // rollback of the version update below does not undo it.
                            _config.BaseDomain = _config.DefaultBaseDomain;
                            _config.FlushCache();
                        }

                        LogEvent("Updating version");
                        //Update version number
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "Update Version SET versionnumber = 7";
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        if (transaction != null)
                            transaction.Rollback();
                        throw;
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Reads the first row's VersionNumber on a connection of its own, separate from the
        /// migration connections. If the table has no rows, ExecuteScalar returns null and the
        /// exception here ends the run through DoUpdates' catch. Convert.ToInt16 throws on values
        /// outside the short range.
        /// </summary>
        private short GetCurrentVersion()
        {
            using (var conn = new SQLiteConnection(DatabaseConnectionString))
            using (var command = conn.CreateCommand())
            {
                command.CommandText = "SELECT VersionNumber FROM Version";
                conn.Open();
                var result = command.ExecuteScalar();
                conn.Close();
                if (result == null)
                    throw new Exception("Unable to retrieve version from DB");
                return Convert.ToInt16(result);
            }
        }

        /// <summary>
        /// A null logger is tolerated, so messages are simply dropped.
        /// </summary>
        private void LogEvent(string msg)
        {
            if (_logger != null)
                _logger.LogEvent3(msg);
        }

        /// <summary>
        /// Records the text even when no sink is attached, so the Status setter can replay it
        /// later.
        /// </summary>
        private void UpdateStatus(string msg)
        {
            laststatus = msg;
            lock (statusLock)
            {
                if (_status != null)
                    _status.SetFilename(msg);
            }
        }
        #endregion

        #region IRunnable Members

        /// <summary>
        /// Runs the whole migration on the calling thread and returns only when it ends. Success is
        /// cleared and the event reset before work starts, so a run that fails or hits version 0
        /// reports false.
        /// </summary>
        public void Start()
        {
            Running = true;
            Success = false;
            _finished.Reset();
            try
            {
                DoUpdates();
            }
            finally
            {
                // The event is signalled before OnComplete is raised, so a thread blocked in Stop
                // is released even if a handler is slow. DoUpdates catches its own exceptions, so
                // OnComplete normally receives the final Success value.
                _finished.Set();
                if (OnComplete != null)
                    OnComplete(Success);
            }
        }

        /// <summary>
        /// Clears Running and then blocks for up to 5000 ms for Start to signal completion. It
        /// returns after that time even if the run is still going.
        /// </summary>
        public void Stop()
        {
            Running = false;
            _finished.WaitOne(5000, false);
        }

        public bool Running { get; private set; }
        #endregion

        #region ISQLiteDBUpdater Members
        /// <summary>
        /// Raised once at the end of each Start call with the same value as Success.
        /// </summary>
        public event Action<bool> OnComplete;
        public bool Success { get; private set; }
        #endregion

        #region ILogName implementation
        private const string LOGNAME = "SQLiteDBUpdater";
        /// <summary>
        /// Returns a fixed name that identifies this class's log entries.
        /// </summary>
        public string LogName { get { return LOGNAME; } }
        #endregion
    }
}
