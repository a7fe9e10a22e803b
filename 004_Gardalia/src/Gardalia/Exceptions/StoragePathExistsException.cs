/*
 * Bare GardaliaException subtype with no message or stored path.
 */
namespace Gardalia.Exceptions
{
    public class StoragePathExistsException : GardaliaException
    {
        public StoragePathExistsException() : base() { }
    }
}//END NS
