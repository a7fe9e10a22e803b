using System;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// Separate from Gardalia.Exceptions.AuthenticationException and not a GardaliaException.
    /// </summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException() { }
    }
}
