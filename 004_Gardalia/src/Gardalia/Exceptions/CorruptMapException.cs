/*
 * Message-less GardaliaException subtype; it adds no state beyond its base.
 */
namespace Gardalia.Exceptions
{
    public class CorruptMapException : GardaliaException
    {
        public CorruptMapException() : base() { }
    }
}//END NS
