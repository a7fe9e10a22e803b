namespace Gardalia.Exceptions
{
    /// <summary>
    /// Carries its own message. This is a different type from
    /// Gardalia.Interfaces.AuthenticationException.
    /// </summary>
    public  class AuthenticationException : GardaliaException
    {
        public AuthenticationException(string message) : base(message) { }
    }
}//END NS
