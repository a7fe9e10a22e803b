/*
 * Message-less GardaliaException subtype carrying no version details.
 */
namespace Gardalia.Exceptions
{
    public class VersionNotCompleteException : GardaliaException
    {
        public VersionNotCompleteException() : base() { }
    }
}//END NS
