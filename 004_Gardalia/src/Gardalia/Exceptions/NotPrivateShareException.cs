/*
 * GardaliaException subtype with no message or state; handlers match it by type.
 */
namespace Gardalia.Exceptions
{
    public class NotPrivateShareException : GardaliaException
    {
        public NotPrivateShareException() : base() { }
    }
}//END NS
