/*
 * Parameterless GardaliaException subtype carrying no data about the steps involved.
 */
namespace Gardalia.Exceptions
{
    public class MaximumStepsReachedException : GardaliaException
    {
        public MaximumStepsReachedException() : base() { }
    }
}//END NS
