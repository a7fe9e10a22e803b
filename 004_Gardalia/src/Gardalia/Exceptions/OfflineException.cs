/*
 * GardaliaException subtype whose only constructor requires a message passed to the base.
 */
namespace Gardalia.Exceptions
{
    public class OfflineException : GardaliaException
    {
        public OfflineException(string message): base(message) { }
    }
}//END NS
