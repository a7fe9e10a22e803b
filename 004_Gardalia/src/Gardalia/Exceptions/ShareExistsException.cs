/*
 * Bare GardaliaException subtype holding no message or share data.
 */
namespace Gardalia.Exceptions
{
    public class ShareExistsException : GardaliaException
    {
        public ShareExistsException() : base() { }
    }
}//END NS
