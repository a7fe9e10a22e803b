/*
 * Parameterless GardaliaException subtype; handlers can tell it apart only by its type.
 */
namespace Gardalia.Exceptions
{
    public class AbandonedMutexException : GardaliaException
    {
        public AbandonedMutexException() : base() { }

    }
}//END NS
