namespace Gardalia.Exceptions
{
    /// <summary>
    ///A process cannot be started twice exception
    /// </summary>
    public class AlreadyRunningException : GardaliaException
    {
        /// <summary>
        /// Raised when a second start of a running process is attempted.
        /// </summary>
        public AlreadyRunningException() : base() { }
    }
}//END NS
