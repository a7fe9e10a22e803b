using System;
using System.Threading;
using Gardalia.Interfaces;
using Gardalia.UserSession.Tools;

namespace Gardalia.UserSession
{
    /// <summary>
    /// Lock object returned when a directory change operation is executed.
    /// </summary>
    public class ReaderPathLock : IPathLock, IDisposable
    {
        // parent coordinator
        private Coordinator _coordinator;

        // the current directory
        private string _path;

        // status
        private bool _isInterrupted = false;
        /// <summary>
        /// Counts Begin calls not yet matched by End. The lock is active while this is above zero.
        /// </summary>
        private int _activeCount = 0;

        // locking
        private object _lockObj = new object();
        /// <summary>
        /// This is a separate monitor from _lockObj, so interrupt signals and end-of-activity
        /// signals never wake each other's waiters.
        /// </summary>
        private object _interruptionLockObj = new object();

        // timeout
        private int _activityTimeout = 60000; // one minute

        /// <summary>
        /// Internal constructor.
        /// </summary>
        internal ReaderPathLock(Coordinator coordinator, string path)
        {
            this._coordinator = coordinator;
            this._path = path;
        }

        /// <summary>
        /// Interrupts and ends any *current blocking* activity.
        /// Thread-safe, so you definitely need to use it from a different thread.
        /// Returs a flag that indicates if waiting to signal ended activity was interrupted by the activity 
        /// timeout (true indicates successful waiting, false indicates that the waiting was interrupted).
        /// </summary>
        public bool InterruptBlocking()
        {
            // actually interrupt
            Interrupt();

            // wait until the activity ends
            return WaitUntilInactive();
        }

        /// <summary>
        /// Interrupts command execution.
        /// Thread-safe, so can be called from anywhere even asynchronously.
        /// </summary>
        public void Interrupt()
        {
            // lock
            using (Locker interrLock = new Locker(this._interruptionLockObj, 100))
            {
                // pulse for any waiting threads
                this._isInterrupted = true;
                // The flag is set before the pulse so the woken thread sees it. Nothing in this
                // class clears it, so an interrupted lock stays interrupted.
                Monitor.Pulse(this._interruptionLockObj);
            }
        }

        /// <summary>
        /// Waits until interrupted.
        /// Thread-safe, so can be called from anywhere even asynchronously.
        /// </summary>
        /// <returns>False in case of waiting was unsuccessful (i.e. timeouted).</returns>
        public bool WaitUntilInterrupted(int millisecondTimeout)
        {
            // lock
            using (Locker interrLock = new Locker(this._interruptionLockObj, 100))
            {
                // A pulse is not remembered, so the flag is checked first. An Interrupt that
                // happened before this call returns true without waiting.
                if (this._isInterrupted == false)
                    Monitor.Wait(this._interruptionLockObj, millisecondTimeout);
                // The flag is returned rather than Wait's result, so a timeout with no interrupt
                // yields false.
                return this._isInterrupted;
            }
        }

        /// <summary>
        /// Waits until all of the current activity has ended.
        /// Thread-safe.
        /// </summary>
        /// <returns>False in case of waiting was unsuccessful (i.e. timeouted).</returns>
        public bool WaitUntilInactive()
        {
            // lock
            using (Locker interrLock = new Locker(this._lockObj, 100))
            {
                // wait for "no activity" signal
                if (IsActive)
                    return Monitor.Wait(this._lockObj, this._activityTimeout);
                else
                    return true;
            }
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
            // End takes _lockObj so the decrement and the pulse cannot slip between
            // WaitUntilInactive's IsActive check and its Monitor.Wait. A waiter that saw activity
            // is therefore already waiting when the pulse arrives.
            using (Locker activeLocker = new Locker(this._lockObj, 60000))
            {
                // there is assumed lock only by one thread (between use of Begin() and End())
                this._activeCount -= 1;
                // Only the End that brings the count to zero hands the lock back to the
                // coordinator and wakes the waiters. Monitor.PulseAll wakes every waiting thread,
                // not just one of them.
                if (this._activeCount == 0)
                {
                    // remove the lock
                    this._coordinator.RemovePathLock(this);

                    // pulse for any waiting threads, notifying the last activity ending
                    Monitor.PulseAll(this._lockObj);
                }

                // With two Begin calls, the first End returns true and the second returns false.
                return IsActive;
            }
        }

        /// <summary>
        /// Property with status details.
        /// </summary>
        public bool IsInterrupted
        {
            get { return this._isInterrupted; }
        }
        /// <summary>
        /// Property with status details.
        /// </summary>
        public bool IsActive
        {
            get { return this._activeCount > 0; }
        }

        /// <summary>
        /// Current user directory.
        /// </summary>
        public string Path
        {
            get { return this._path; }
        }

        /// <summary>
        /// The activity timeout to make sure that the active block is removed.
        /// </summary>
        public int ActivityTimeout
        {
            get { return this._activityTimeout; }
            // The value is in milliseconds and is handed to Monitor.Wait, where -1 means wait
            // without limit.
            set { this._activityTimeout = value; }
        }

        /// <summary>
        /// Replaces the path of the lock.
        /// </summary>
        internal void ChangePath(string newPath)
        {
            // Only the path string changes. The count, the flag and the coordinator's reference
            // stay the same.
            this._path = newPath;
        }

        /// <summary>
        /// A fix (not, it's not a typo!) for begin/end lock usage.
        /// You may better always use begin/end statements, but if you don't, this little fix will
        /// prevent too many waiting locks on the list taking all the application memory.
        /// </summary>
        public void Dispose()
        {
            // Dispose counts as exactly one End.
            End();
        }
    }
}
