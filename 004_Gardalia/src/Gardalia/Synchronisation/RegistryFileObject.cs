/*
 * Sends a hashtable of registry settings to the server as a single upload message built once in
 * the constructor, and lets a caller block until Complete signals the wait object.
 * TransmissionComplete accepts any reply without calling Complete, and nothing in this class calls
 * it. So WaitForFinish returns only after some caller invokes Complete or, with timeout set, after
 * the timed wait gives up.
 */
using Gardalia.Interfaces;
using Gardalia.Objects;
using System.Collections;

namespace Gardalia.Synchronisation
{
    public class RegistryFileObject : SyncObject, ICompletable
    {
        private const string LOGNAME = "RegistryFileObject";
        private Message _message;
        private RegistryHastable regobj;
        private IWaitObject _waitEvent;
        private bool _timedout = false;

        public RegistryFileObject(IUserSession session, Hashtable vals)
            : base(session)
        {
            _waitEvent = session.Factory.GetWaitObject(false);
            regobj = new RegistryHastable(vals);
            _message = new Message(MessageCode.SendRegistrySettings, new ITransmittable[] { regobj });
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }
        public override string DisplayName
        {
            get { return GetResourceString("RegistryFileObject_DisplayName"); }
        }
        public override Message Message
        {
            get { return _message; }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            return true;
        }

        #region ICompletable Members

        public void Complete()
        {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                // A false result from the timed wait is stored as a timeout and can be read later
                // through TimedOut; the untimed branch leaves TimedOut unchanged.
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            }
            else
            {
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        #endregion

        /// <summary>
        /// Not Implemented
        /// </summary>
        public void Abort()
        {
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }
    }
}
