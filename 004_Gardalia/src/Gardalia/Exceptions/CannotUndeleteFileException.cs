/*
 * GardaliaException subtype with no message or data; catch it by type.
 */
namespace Gardalia.Exceptions
{
    public class CannotUndeleteFileException : GardaliaException
    {
        public CannotUndeleteFileException() : base() { }

    }
}//END NS
