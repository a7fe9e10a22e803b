/*
 * Holds one connection's identifier, stream, signaling event and IP address. Dispose closes the
 * event and then the stream, and swallows any exception raised while doing so.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
namespace Gardalia.Communications
{
    public class DataConnection : IDisposable
    {
        public string ident;
        public Stream stream;
        public ManualResetEvent streamevent;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ipAddress;

        public string IpAddress
        {
            get
            {
                return this._ipAddress;
            }
            set
            {
                this._ipAddress = value;
            }
        }

        public void Dispose()
        {
            try
            {
                // Each member is checked for null, so a connection whose fields were only partly
                // set can still be disposed.
                if (this.streamevent != null)
                {
                    using (this.streamevent)
                    {
                        this.streamevent.Close();
                    }
                }
                // Runs only if closing the event did not throw, because any exception jumps
                // straight to the empty catch.
                if (this.stream != null)
                {
                    this.stream.Close();
                }
            }
            catch
            {
            }
        }

    }
}
