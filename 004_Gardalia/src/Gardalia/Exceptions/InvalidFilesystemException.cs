/*
 * Bare GardaliaException subtype; handlers can only distinguish it by its type.
 */
namespace Gardalia.Exceptions
{
    public class InvalidFilesystemException : GardaliaException
    {
        public InvalidFilesystemException() : base() { }
    }
}//END NS
