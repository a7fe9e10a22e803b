using System;

namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception used when server has too much data for the client to handle
    /// </summary>
    public class TooMuchDataException : Exception
    {
        /// <summary>
        /// Derives from System.Exception, so it escapes handlers that catch only GardaliaException.
        /// </summary>
        public TooMuchDataException(string message) : base(message) { }
    }
}//END NS
