using System;
using System.Collections.Generic;
using Gardalia.Interfaces;

namespace Gardalia.UserSession
{
    /// <summary>
    /// Lock object returned when a directory change operation is executed.
    /// </summary>
    public class WriterPathLock : IPathLock, IDisposable
    {
        // global coordinator
        private Coordinator _coordinator;

        // current directory
        private string _path;

        // active count
        private int _activeCount = 0;

        /// <summary>
        /// The constructor is internal, so only code in this assembly, such as the coordinator,
        /// creates writer locks.
        /// </summary>
        internal WriterPathLock(Coordinator coordinator, string path)
        {
            this._path = path;
            this._coordinator = coordinator;
        }

        /// <summary>
        /// Call this method before the activity performed under the lock.
        /// One can query properties to get the changed state.
        /// </summary>
        public void Begin()
        {
            // there is assumed lock only by one thread (between use of Begin() and End())
            _activeCount += 1;
        }
        /// <summary>
        /// Call this method after the activity performed under the lock.
        /// </summary>
        /// <returns>Indicates if the activity continues because there is another activity pending (true) or it really ended (false)</returns>
        public bool End()
        {
            // there is assumed lock only by one thread (between use of Begin() and End())
            this._activeCount -= 1;
            // Reaching zero hands the lock back to the coordinator. No monitor is involved here,
            // so no thread is woken.
            if (this._activeCount == 0)
            {
                // remove the lock
                this._coordinator.RemovePathLock(this);
            }

            // This returns true while earlier Begin calls remain unmatched, and false once the
            // count is back at zero.
            return IsActive;
        }

        /// <summary>
        /// Property.
        /// </summary>
        public string Path
        {
            get { return this._path; }
        }

        /// <summary>
        /// Property.
        /// </summary>
        public bool IsActive
        {
            get { return this._activeCount > 0; }
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public bool WaitUntilInterrupted(int millisecondTimeout)
        {
            // This returns false immediately, whatever timeout is passed, because a writer lock is
            // never interrupted.
            return false;
        }
        /// <summary>
        /// Does nothing.
        /// </summary>
        public void Interrupt()
        {
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public bool IsInterrupted
        {
            // Interrupt does nothing here, so this always reports false.
            get { return false; }
        }

        /// <summary>
        /// Stores the stack trace to detect the sample of remaining not-disposed locks.
        /// </summary>
        public string Stack { get; set; }

        /// <summary>
        /// A fix (not, it's not a typo!) for begin/end lock usage.
        /// You may better always use begin/end statements, but if you don't, this little fix will
        /// prevent too many waiting locks on the list taking all the application memory.
        /// </summary>
        public void Dispose()
        {
            // Dispose counts as exactly one End, the same as in the reader lock.
            End();
        }
    }
}
