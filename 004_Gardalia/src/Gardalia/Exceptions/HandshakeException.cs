/*
 * Message-less GardaliaException subtype; it holds no fields of its own.
 */
namespace Gardalia.Exceptions
{
    public class HandshakeException : GardaliaException
    {
        public HandshakeException() : base() { }
    }
}//END NS
