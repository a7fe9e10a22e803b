using System;
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Restore.Enumerations;
using Gardalia.Restore.Interfaces;
using Gardalia.Restore.Objects;

namespace Gardalia.Restore.Utilities
{
    /// <summary>
    /// Represents all the Objects that should be downloaded in a Restore.
    /// </summary>
    public class RestoreSet : IRestoreSet
    {
        List<RestoreObject> Entries;
        /// <summary>
        /// Reference to the Unicode PathTools object
        /// </summary>
        private readonly IUnicodePathTools _pathTools;

        /// <summary>
        /// Constructor
        /// </summary>
        public RestoreSet(IUnicodePathTools pathTools)
        {
            this.Entries = new List<RestoreObject>();
            this._pathTools = pathTools;
            // Every set starts named "Default"; the name can only be changed inside this class.
            this.Name = "Default";
        }

        #region IRestoreSet Members

        /// <summary>
        /// Name of the RestoreSet
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets a collection of RestoreObjects
        /// </summary>
        public System.Collections.ICollection Values { get { return this.Entries; } }

        /// <summary>
        /// Clears the current restoreset
        /// </summary>
        public void ClearRestoreSet()
        {
            // Clearing swaps in a new list instead of emptying the old one, so any caller still
            // holding the collection from Values keeps the old entries.
            lock (this)
                this.Entries = new List<RestoreObject>();
        }

        /// <summary>
        /// Returns the number of Paths to restore.
        /// </summary>
        /// <returns></returns>
        public int TotalPathCount()
        {
            // Counts entries, not bytes; it is zero right after construction or a clear.
            return this.Entries.Count;
        }

        /// <summary>
        /// Used to add a RestoreObject to the restore job using the customised file and path.
        /// </summary>
        /// <param name="File"></param>
        /// <param name="Path"></param>
        /// <returns></returns>
        public bool IncludePathForRestore(Objects.File File, string Path)
        {
            try
            {
                // The file is cloned so the stored entry does not change if the caller later edits
                // the File it passed in; an ArgumentException or PathTooLongException from
                // building the entry is logged below rather than thrown.
                RestoreObject restoreObject = new RestoreObject((Objects.File)File.Clone(), Path, this._pathTools);
                //add the restore leaf to the restore set and raise the appropriate event
                if (!Entries.Contains(restoreObject))
                {
                    this.Entries.Add(restoreObject);
                    // Listeners are raised only for entries that were actually added; a duplicate
                    // returns false without an event.
                    if (OnRestoreLeafAdded != null)
                    {
                        OnRestoreLeafAdded(restoreObject);
                    }
                    return true;
                }
            }
            catch (System.ArgumentException)
            {
                // A bad file name is logged against the file's ID, path and size and the method
                // returns false, so the caller sees it exactly like a duplicate.
                Reporter.AddLogEntry(File.ID, Path, RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"), RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored_InvalidFileName"), File.Size);
            }
            catch (System.IO.PathTooLongException)
            {
                // A path that is too long is logged the same way with its own reason text, and the
                // method also returns false.
                Reporter.AddLogEntry(File.ID, Path, RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored"), RestoreUI.Localisation.LocalisationManager.GetString("Common_FileNotRestored_PathTooLong"), File.Size);
            }
            //File is already part of the collection or could not be added
            return false;
        }

        /// <summary>
        /// Watch status is not supported and therefore
        /// simply returns no-watch status.
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="Path"></param>
        /// <returns></returns>
        public RestoreWatchStatus GetWatchStatus(string ID, string Path)
        {
            // Always None, whatever ID or path is given.
            return RestoreWatchStatus.None;
        }

        /// <summary>
        /// Raised whenever a RestoreObject is added to the restore set
        /// </summary>
        public event RestoreLeafAddedDelegate OnRestoreLeafAdded;

        /// <summary>
        /// Raised whenerver a RestoreObject is removed from the Restore Set.
        /// </summary>
        public event RestoreLeafRemovedDelegate OnRestoreLeafRemoved;

        /// <summary>
        /// Raised whenever a RestoreObject is added to the Restore Set in an Exlusive fashion.
        /// </summary>
        public event RestoreLeafAddExclusiveDelegate OnRestoreLeafAddExclusive;
        
        /// <summary>
        /// Unused Http restore client exclusion information.
        /// </summary>
        public void ClearRestoreSetExclusions()
        {
        }

        #endregion
    }
}
