/*
 * Holds the data types and small helpers for file scanning. A partial-upload rule decides per file
 * whether it applies, and a priority file-type group writes itself as a pipe-separated line. A
 * scan context picks a sleep interval from the session's idle state and waits on a path lock, and
 * a wrapper runs a stored callback with its state later. The types share no state; ScanContext
 * only reads the session and lock it is given.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Gardalia.Interfaces;
using Gardalia.Tools;
using Mono.Unix.Native;

namespace Gardalia.Objects {
    /// <summary>
    /// Record of one excluded file extension with its description, a system flag and a localisation
    /// key; it carries no behaviour.
    /// </summary>
    public class LocalBackupExclusions {
        public string Extension;
        public string Description;
        public bool IsSystem;
        public string LocalisationKey;
    }

    /// <summary>
    /// Pairs a filename pattern with a size window and an apply type. IsMatch is the only logic;
    /// the block size, block size type and maximum change values are only stored and returned.
    /// </summary>
    public class PartialUploadRule {
        public enum ApplyTypes { Briefcase, Backup, Both };
        public enum BlockSizeTypes { InKB, InPercentage };

        private Regex _regex;
        private ApplyTypes _applytype;
        private long _minsize;
        private long _maxsize;
        private long _blocksize;
        private BlockSizeTypes _blocksizetype;
        private double _maxchange;

        public PartialUploadRule(Regex regex, ApplyTypes applyType, long minSizeInMB, long maxSizeInMB, long blockSize, BlockSizeTypes blockSizeType, double maxChangeAllowed) {
            this.Regex = regex;
            this.ApplyType = applyType;
            this.MinSizeInBytes = minSizeInMB;
            this.MaxSizeInBytes = maxSizeInMB;
            this.BlockSize = blockSize;
            this.BlockSizeType = blockSizeType;
            this.MaxChangeAllowed = maxChangeAllowed;
        }

        /// <summary>
        /// Checks run in order: apply type, then size window, then pattern. A Backup rule only
        /// matches files whose Backup flag is true, a Briefcase rule only files whose flag is
        /// false, and Both skips that check.
        /// </summary>
        public bool IsMatch(GardaliaFileData fileData, string fileName) {
            if(this.ApplyType == ApplyTypes.Backup && fileData.Backup == false)
                return false;
            if(this.ApplyType == ApplyTypes.Briefcase && fileData.Backup == true)
                return false;

            // Both bounds are exclusive and a bound of zero or less is ignored: with
            // MinSizeInBytes 100 and MaxSizeInBytes 500, sizes 100 and 500 are rejected while 101
            // through 499 go on to the pattern.
            if(this.MinSizeInBytes > 0 && fileData.Size <= this.MinSizeInBytes)
                return false;
            else if(this.MaxSizeInBytes > 0 && fileData.Size >= this.MaxSizeInBytes)
                return false;

            // Any exception from the pattern, a null Regex included, is swallowed and counts as no
            // match.
            try {
                return this.Regex.IsMatch(fileName);
            } catch {
            }
            return false;
        }

        public Regex Regex {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._regex; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._regex = value; }
        }

        public ApplyTypes ApplyType {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._applytype; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._applytype = value; }
        }

        public long MinSizeInBytes {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._minsize; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._minsize = value; }
        }

        public long MaxSizeInBytes {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._maxsize; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._maxsize = value; }
        }

        public long BlockSize {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._blocksize; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._blocksize = value; }
        }

        public BlockSizeTypes BlockSizeType {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._blocksizetype; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._blocksizetype = value; }
        }

        public double MaxChangeAllowed {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._maxchange; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._maxchange = value; }
        }
    }

    /// <summary>
    /// Result of comparing a path against a lock; the kind starts as NoMatch and the lock as null
    /// until set.
    /// </summary>
    public class PathMatch { 
        public MatchType matchType = MatchType.NoMatch;
        public IPathLock pathLock = null;
        
        public enum MatchType {
            NoMatch,
            Exact,
            Ancestor,
            Descendent,
            /// <summary>
            /// Alias of NoMatch, so both names compare equal.
            /// </summary>
            None = NoMatch
        }
    }

    /// <summary>
    /// Named, indexed group of file types; the parameterless constructor gives index 0, an empty
    /// name and an empty list, so ToString works on a fresh instance.
    /// </summary>
    public class PriorityFileType {
        private int _index;
        private string _displayname;
        private ArrayList _filetypes;

        public PriorityFileType(int index, string displayname, ArrayList filetypes) {
            this.Index = index;
            this.DisplayName = displayname;
            this.FileTypes = filetypes;
        }

        public PriorityFileType() {
            this.Index = 0;
            this.DisplayName = string.Empty;
            this.FileTypes = new ArrayList();
        }

        public int Index {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._index; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._index = value; }
        }
        public string DisplayName {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._displayname; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._displayname = value; }
        }

        public ArrayList FileTypes {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._filetypes; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._filetypes = value; }
        }

        /// <summary>
        /// Joins index, comma-separated types and name with pipes: index 2, types jpg and png, name
        /// Images gives 2|jpg,png|Images. Every FileTypes element must be a string or the cast to
        /// string[] throws, and a null FileTypes throws as well.
        /// </summary>
        public override string ToString() {
            string[] values = (string[])FileTypes.ToArray(typeof(string));
            string valueString = string.Join(",", values);
            return string.Format("{0}|{1}|{2}", Index, valueString, DisplayName);
        }
    }

    /// <summary>
    /// Carries the path lock, an optional progress sink and the session for a scan; the lock is
    /// fixed at construction while FileProgress can be replaced later.
    /// </summary>
    public class ScanContext {
        int _idlethreadsleep;
        int _busythreadsleep;
        IUserSession _session;
        IFileProgress _fileProgress = null;
        IPathLock _pathLock = null;

        /// <summary>
        /// Same as the other constructor without a progress sink, so FileProgress stays null until
        /// assigned.
        /// </summary>
        public ScanContext(IPathLock pathLock, IUserSession session, int IdleThreadSleep, int BusyThreadSleep) {
            this._pathLock = pathLock;
            this._idlethreadsleep = IdleThreadSleep;
            this._busythreadsleep = BusyThreadSleep;
            this._session = session;
        }

        public ScanContext(IPathLock pathLock, IFileProgress progress, IUserSession session, int IdleThreadSleep, int BusyThreadSleep) {
            this._pathLock = pathLock;
            this._fileProgress = progress;
            this._idlethreadsleep = IdleThreadSleep;
            this._busythreadsleep = BusyThreadSleep;
            this._session = session;
        }

        #region Public Properties
        /// <summary>
        /// The busy interval is used only when a session exists and reports Busy; a null session or
        /// any other idle state gives the idle interval.
        /// </summary>
        public int ThreadSleep {
            get {
                if(this._session == null)
                    return this._idlethreadsleep;
                if(this._session.IdleState == MachineIdleState.Busy)
                    return this._busythreadsleep;
                return this._idlethreadsleep;
            }
        }

        public IFileProgress FileProgress {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._fileProgress; }
            [System.Diagnostics.DebuggerStepThrough()]
            set { this._fileProgress = value; }
        }

        public IPathLock PathLock {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this._pathLock; }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Waits on the path lock for the session-dependent interval and returns what
        /// WaitUntilInterrupted reports; a null lock makes this throw.
        /// </summary>
        public bool Yield() {
            return this._pathLock.WaitUntilInterrupted(this.ThreadSleep);
        }

        /// <summary>
        /// Same wait with an explicit interval, ignoring the session's idle state.
        /// </summary>
        public bool Yield(int sleep) {
            return this._pathLock.WaitUntilInterrupted(sleep);
        }
        #endregion


    }

    /// <summary>
    /// Binds a WaitCallback to its state so the pair can run later through the parameterless
    /// Execute; a null callback makes Execute do nothing.
    /// </summary>
    public class ThreadStarter {
        System.Threading.WaitCallback _function;
        object _state;

        public ThreadStarter(System.Threading.WaitCallback function, object state) {
            this._function = function;
            this._state = state;
        }

        public void Execute() {
            if(_function != null)
                _function(_state);
        }
    }
}
