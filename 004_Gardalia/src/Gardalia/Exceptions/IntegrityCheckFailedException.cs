/*
 * Parameterless GardaliaException subtype; a catch on GardaliaException also receives it.
 */
namespace Gardalia.Exceptions
{
    public class IntegrityCheckFailedException : GardaliaException
    {
        public IntegrityCheckFailedException() : base() { }
    }
}//END NS
