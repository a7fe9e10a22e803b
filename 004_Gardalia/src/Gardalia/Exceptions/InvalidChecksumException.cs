/*
 * Message-less GardaliaException subtype adding no members beyond its constructor.
 */
namespace Gardalia.Exceptions
{
    public class InvalidChecksumException: GardaliaException
    {
        public InvalidChecksumException() : base() { }
    }
}//END NS
