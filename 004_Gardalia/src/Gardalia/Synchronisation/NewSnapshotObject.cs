/*
 * Asks the session's metadata handler to recreate required snapshots, doing that work when Message
 * is read rather than sending a request of its own. It also offers the same wait-object pattern as
 * the other completable sync objects.
 */
namespace Gardalia.Synchronisation {
    using Gardalia.Objects;
    using Gardalia.Interfaces;

    public class NewSnapshotObject : SyncObject, ICompletable {
        private const string LOGNAME = "AddNewBusinessShare";
        #region Variables
        private IWaitObject _waitEvent;

        private bool _success = false;
        private bool _timedout = false;
        #endregion

        public NewSnapshotObject(IUserSession session) 
            : base(session, "", true) {
            _waitEvent = session.Factory.GetWaitObject(false);
        }

        #region Public Properties
        public override SyncDirection Direction {
            get { return SyncDirection.Up; }
        }

        public override Message Message {
            get {
                // Every read of Message repeats the recreation, and the null return means no
                // message is built here.
                _usersession.MetadataHandler.RecreateRequiredSnapshots();

                return null;
            }
        }
        #endregion

        #region ICompletable Members
        /// <summary>
        /// Nothing in this class calls Complete, so a waiter depends on an outside call or on the
        /// timeout.
        /// </summary>
        public void Complete() {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout) {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();
        }

        public bool TimedOut {
            get { return _timedout; }
        }

        public void Abort() { }

        public override string LogName {
            get { return LOGNAME; }
        }

        #endregion
    }
}
