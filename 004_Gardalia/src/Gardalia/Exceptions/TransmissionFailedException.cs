/*
 * Bare GardaliaException subtype adding no fields to its base.
 */
namespace Gardalia.Exceptions
{
    public class TransmissionFailedException : GardaliaException
    {
        public TransmissionFailedException() : base() { }
    }
}//END NS
