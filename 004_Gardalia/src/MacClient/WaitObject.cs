/*
 * Wraps an EventWaitHandle, optionally named, behind the IWaitObject interface and passes waits
 * straight to the handle. Set and Reset also update a volatile flag so IsSet can report a
 * manual-reset event's state without waiting on it. Close, Dispose and the finalizer all signal
 * the event once and then close it, and a flag makes any later call do nothing.
 */
using System;
using System.Threading;

namespace MacClient
{
    internal class WaitObject : Gardalia.Interfaces.IWaitObject
    {
        private EventWaitHandle _event = null;
        private volatile bool _handleClosed = false;
        private volatile bool _set = false;
        /// <summary>
        /// Defaults to true, so constructors without an autoReset argument build manual-reset
        /// events and keep IsSet usable.
        /// </summary>
        readonly bool _manual = true;

        public WaitObject(bool initialState, bool autoReset, string name, bool useNullDacl)
        {
            _set = initialState;
            _manual = !autoReset;
            bool created = false;
            _event = new EventWaitHandle(initialState, autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset, name, out created);
        }

        public WaitObject(bool initialState, bool autoReset, string name)
        {
            _set = initialState;
            _manual = !autoReset;
            _event = new EventWaitHandle(initialState, autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset, name);
        }

        public WaitObject(bool initialState, string name)
        {
            _set = initialState;
            _event = new EventWaitHandle(initialState, EventResetMode.ManualReset, name);
        }

        public WaitObject(bool initialState, bool autoReset)
        {
            _set = initialState;
            _manual = !autoReset;
            _event = new EventWaitHandle(initialState, autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset);
        }

        public WaitObject(bool initialState)
        {
            _set = initialState;
            _event = new EventWaitHandle(initialState, EventResetMode.ManualReset);
        }


        ~WaitObject() 
        {
            Dispose(false); 
        }

        public bool IsSet
        {
            get
            {
                // An auto-reset event clears itself when it releases a waiter, so the flag would
                // go stale and reading it is refused instead.
                if (!_manual)
                    throw new NotSupportedException("Cannot get state for autoreset event");
                return _set;
            }
        }


        public bool WaitOne()
        {
            return _event.WaitOne();
        }

        public bool WaitOne(int wait)
        {
            return _event.WaitOne(wait);
        }

        public bool WaitOne(int wait, bool exitContext)
        {
            return _event.WaitOne(wait, exitContext);
        }


        public void Set()
        { 
            // The flag is written before the handle is signaled, and IsSet reads only the flag.
            _set = true;
            _event.Set(); 
        }

        public void Reset()
        {
            _set = false;
            _event.Reset();
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (!_handleClosed)
            {
                _handleClosed = true;
                // Signaling before closing releases threads blocked in WaitOne (all of them for
                // manual-reset, one for auto-reset) before the handle goes away.
                _event.Set();
                _event.Close();
            }
        }
    }
}
