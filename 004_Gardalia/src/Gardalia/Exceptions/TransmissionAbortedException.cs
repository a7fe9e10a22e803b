/*
 * Message-less GardaliaException subtype holding no transmission details.
 */
namespace Gardalia.Exceptions
{
    public class TransmissionAbortedException : GardaliaException
    {
        public TransmissionAbortedException() : base() { }
    }
}//END NS
