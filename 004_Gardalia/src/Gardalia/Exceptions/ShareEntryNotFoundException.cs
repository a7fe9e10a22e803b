/*
 * Message-less GardaliaException subtype with no fields beyond its base.
 */
namespace Gardalia.Exceptions
{
    public class ShareEntryNotFoundException : GardaliaException
    {
        public ShareEntryNotFoundException() : base() { }
    }
}//END NS
