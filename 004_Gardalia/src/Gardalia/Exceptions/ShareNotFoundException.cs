/*
 * Parameterless GardaliaException subtype; it adds no state or members.
 */
namespace Gardalia.Exceptions
{
    public class ShareNotFoundException : GardaliaException
    {
        public ShareNotFoundException() : base() { }
    }
}//END NS
