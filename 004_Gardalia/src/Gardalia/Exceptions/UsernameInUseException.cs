/*
 * GardaliaException subtype with no message; only its type is informative.
 */
namespace Gardalia.Exceptions
{
    public class UsernameInUseException : GardaliaException
    {
        public UsernameInUseException() : base() { }
    }
}//END NS
