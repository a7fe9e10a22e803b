using System;

namespace BelleFen.Authenticator
{
    /// <summary>
    /// Thrown when a ActiveDirectory NetLogon Script fails to execute
    /// </summary>
    public class NetLogonException : Exception
    {
        /// <summary>
        /// The message embeds the script name, and the original exception is kept as
        /// InnerException.
        /// </summary>
        internal NetLogonException(string scriptName, Exception innerException) : base(string.Format("Failed to execute NetLogon Script: {0}", scriptName), innerException) { }
    }
}
