/*
 * Message-less GardaliaException subtype; it adds nothing beyond its type.
 */
namespace Gardalia.Exceptions
{
    public class ParentNotFoundException : GardaliaException
    {
        public ParentNotFoundException() : base() { }
    }
}//END NS
