using System;
using System.Diagnostics;

namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception class that carrier a Windows specific error but may be used for other operating systems
    /// </summary>
    public class FilesystemException : GardaliaException
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _winerror;
        public FilesystemException() : this(0) { }
        public FilesystemException(int errorCode) : this(errorCode, String.Empty) { }
        /// <summary>
        /// WinError holds the error code. It is 0 when no code is given, and the message is empty
        /// with the code-only constructor.
        /// </summary>
        public FilesystemException(int errorCode, string message) : base(message) { WinError = errorCode; }

        public int WinError
        {
            get { return _winerror; }
            private set { _winerror = value; }
        }
    }
}
