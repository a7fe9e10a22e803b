/*
 * GardaliaException subtype with no message; only its type informs handlers.
 */
namespace Gardalia.Exceptions
{
    public class ShareLinkNotFoundException : GardaliaException
    {
        public ShareLinkNotFoundException() : base() { }
    }
}//END NS
