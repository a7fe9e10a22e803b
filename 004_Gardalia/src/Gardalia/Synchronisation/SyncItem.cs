/*
 * SyncItem wraps another SyncObject and forwards its events, properties and transmission calls to
 * it, so callers keep one reference while the wrapped object can be replaced. When the wrapped
 * item raises OnMorphItem, MorphItem moves this wrapper's handlers and, through ShiftEvents, the
 * other subscribers onto the new object, then swaps it in and records the message it came with.
 * TransmissionComplete then replays completion on the replacement with that message, repeating for
 * as long as further morphs occur. The morph hookup is made only when something subscribes to
 * OnGetAdditionalData.
 */
using System;
using Gardalia.SocketClient;
using Gardalia.Objects;
using Gardalia.Interfaces;

namespace Gardalia.Synchronisation
{
    public class SyncItem : SyncObject
    {
        /// <summary>
        /// Shares the wrapped item's session and identifier with the base class.
        /// </summary>
        public SyncItem(SyncObject baseitem)
            : base(baseitem._usersession, baseitem.UniqueIdentifier, true)
        {
            _baseitem=baseitem;
        }



        /// <summary>
        /// Subscribing here is what attaches MorphItem and DetailsReceived to the wrapped item;
        /// without a subscriber to this event the wrapper never follows a morph. Each add attaches
        /// another copy of both handlers and each remove detaches one.
        /// </summary>
        public override event GetAdditionalDataDelegate OnGetAdditionalData
        {
            add
            {
                _baseitem.OnGetAdditionalData += value;
                _baseitem.OnMorphItem += MorphItem;
                _baseitem.OnDetailsRetrieved += DetailsReceived;
            }
            remove
            {
                _baseitem.OnGetAdditionalData -= value;
                _baseitem.OnMorphItem -= MorphItem;
                _baseitem.OnDetailsRetrieved -= DetailsReceived;
            }
        }

        public override event DetailRetrievedDelegate OnDetailsRetrieved
        {
            add
            {
                _baseitem.OnDetailsRetrieved += value;
            }
            remove
            {
                _baseitem.OnDetailsRetrieved -= value;
            }
        }


        /// <summary>
        /// Like the events around it, this adds and removes on whatever object _baseitem holds at
        /// that moment, so a remove made after a morph acts on the replacement.
        /// </summary>
        public override event SendAdditionalDataDelegate OnSendAdditionalData
        {
            add
            {
                _baseitem.OnSendAdditionalData += value;
            }
            remove
            {
                _baseitem.OnSendAdditionalData -= value;
            }
        }

        public override event GetPassPhraseDelegate OnGetPassPhrase
        {
            add
            {
                _baseitem.OnGetPassPhrase += value;
            }
            remove
            {
                _baseitem.OnGetPassPhrase -= value;
            }
        }

        public override event GetInitVectorDelegate OnGetInitVector
        {
            add
            {
                _baseitem.OnGetInitVector += value;
            }
            remove
            {
                _baseitem.OnGetInitVector -= value;
            }
        }

        public override event CloseDataPortDelegate OnCloseDataPort
        {
            add
            {
                _baseitem.OnCloseDataPort += value;
            }
            remove
            {
                _baseitem.OnCloseDataPort -= value;
            }
        }

        public override event ResetSocketTimeoutDelegate OnResetTimeout
        {
            add
            {
                _baseitem.OnResetTimeout += value;
            }
            remove
            {
                _baseitem.OnResetTimeout -= value;
            }
        }

        public override event UpdateConnectionDetails OnUpdateConnection
        {
            add
            {
                _baseitem.OnUpdateConnection += value;
            }
            remove
            {
                _baseitem.OnUpdateConnection -= value;
            }
        }


        /// <summary>
        /// Turns the wrapped item's details notification into a call of this object's own
        /// DetailsRetrieved.
        /// </summary>
        private void DetailsReceived(ICommunicationObject sender)
        {
            DetailsRetrieved();
        }

        /// <summary>
        /// The order matters: handlers come off the old item before they go onto the new one, the
        /// other subscribers are shifted, and only then is _baseitem swapped and the flag set for
        /// TransmissionComplete to pick up.
        /// </summary>
        private void MorphItem(SyncObject newitem, Message initialmsg)           
        {
            //If we get a morph, make sure that we don't hold onto the event.
            _baseitem.OnMorphItem -= MorphItem;
            _baseitem.OnDetailsRetrieved -= DetailsReceived;


            //Add the events to the new one.
            newitem.OnMorphItem += MorphItem;
            newitem.OnDetailsRetrieved += DetailsReceived;

            //Copy the event handlers over
            _baseitem.ShiftEvents(newitem);

            // From here on every forwarded property, event and method goes to newitem.
            _baseitem = newitem;
            _newmsg = initialmsg;
            _morphed = true;
        }

        /// <summary>
        /// Set by MorphItem and cleared inside the TransmissionComplete loop; _newmsg holds the
        /// message to hand to the replacement.
        /// </summary>
        private bool _morphed=false;
        private Message _newmsg=null;
        private SyncObject _baseitem;
        /// <summary>
        /// Properties read and write the current wrapped item, so their values can change after a
        /// morph.
        /// </summary>
        public override bool IsBackup
        {
            get
            {
                return _baseitem.IsBackup;
            }
            set
            {
                _baseitem.IsBackup = value;
            }
        }
        public override int SendCount
        {
            get
            {
                return _baseitem.SendCount;
            }
            internal set
            {
                _baseitem.SendCount = value;
            }
        }
        public override bool PriorityQueued
        {
            get
            {
                return _baseitem.PriorityQueued;
            }
            set
            {
                _baseitem.PriorityQueued=value;
            }
        }
        public override bool CanRequeue
        {
            get
            {
                return _baseitem.CanRequeue;
            }
        }
        public override SyncDirection Direction
        {
            get
            {
                return _baseitem.Direction;
            }
        }
        public override string DisplayName
        {
            get
            {
                return _baseitem.DisplayName;
            }
        }
        public override string LogName
        {
            get
            {
                return _baseitem.LogName;
            }
        }
        public override Message Message {
            get {
                return _baseitem.Message;
            }
        }

        /// <summary>
        /// For example, if the wrapped item A morphs into B with message m2 while completing msg,
        /// the loop clears the flag and calls B.TransmissionComplete(m2); if B morphs into C, the
        /// loop runs again. The result is the return value of the last call made.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            bool retval= _baseitem.TransmissionComplete(msg);
            while (_morphed)
            {
                _morphed = false;
                retval= _baseitem.TransmissionComplete(_newmsg);
            }
            return retval;
        }

        public override void TransmissionFail(FailureReason reason, string message)
        {
            _baseitem.TransmissionFail(reason, message);
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _baseitem.TransmissionFail(reason, message, ThrowException);
        }

        /// <summary>
        /// Compares wrapped items, unwrapping another SyncItem one level, so a wrapper equals the
        /// object it wraps; GetHashCode uses the same wrapped item to stay consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is SyncItem)
            {
                return _baseitem.Equals(((SyncItem)obj)._baseitem);
            }
            else
            {
                return _baseitem.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return _baseitem.GetHashCode();
        }

        public override string ToString()
        {
            return _baseitem.ToString();
        }

        public override string UniqueIdentifier
        {
            get
            {
                return _baseitem.UniqueIdentifier;
            }
        }

        /// <summary>
        /// Updates the session on both the wrapper's own base state and the wrapped item, since
        /// this object carries its own copy from the constructor.
        /// </summary>
        public override void SetUserSession(IUserSession newsession)
        {
            base.SetUserSession(newsession);
            _baseitem.SetUserSession(newsession);
        }
    }
}
