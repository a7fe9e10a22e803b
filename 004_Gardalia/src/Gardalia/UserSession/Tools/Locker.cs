using System;
using System.Threading;

namespace Gardalia.UserSession.Tools {
    /// <summary>
    /// Locks an object.  This wraps the Monitor.Lock statement but adds 
    /// timeouts to prevent hard locks (even if they are already present in code, 
    /// unknown outcomes will occur if they are actually a bug in the code).
    /// If two threads attempt to access a locker with the same object instance, 
    /// the locker will be locked by one, after the lock is released the second 
    /// thread will be able to access the Locker.
    /// If you need to lock more than one chunk of code with different locks, 
    /// simply use more unique locking objects.
    /// </summary>
    public struct Locker : IDisposable {

        #region -= Init =-

        /// <summary>
        /// The object to lock
        /// </summary>
        private readonly object _objectToLock;

        /// <summary>
        /// Method to lock an instance of an object.  This will throw an exception 
        /// after the timeout has expired.
        /// </summary>
        /// <param name="objectToLock">Object to lock</param>
        /// <param name="millisecondsTimeout">The timout period for the lock</param>
        /// <exception cref="Exception">If the lock timed out</exception>
        public Locker(object objectToLock, int millisecondsTimeout) {
            // The field is set before TryEnter so that Dispose exits the same object. A null
            // object makes TryEnter throw before any lock is held.
            _objectToLock = objectToLock;
            // On timeout the constructor throws, so no Locker exists to dispose and Exit never
            // runs for a lock that was not taken. Timeout.Infinite (-1) waits without limit.
            if (!Monitor.TryEnter(_objectToLock, millisecondsTimeout)) {
                throw new Exception("Attempt to obtain lock timed out");
            }
        }

        #endregion

        #region -= IDisposable Members =-

        /// <summary>
        /// Release the locked object
        /// </summary>
        public void Dispose() {
            // Exit must run on the thread that took the lock. Each Dispose call exits once.
            Monitor.Exit(_objectToLock);
        }

        #endregion

    }
}
