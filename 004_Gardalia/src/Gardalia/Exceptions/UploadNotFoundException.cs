/*
 * Parameterless GardaliaException subtype with no message or upload data.
 */
namespace Gardalia.Exceptions
{
    public class UploadNotFoundException : GardaliaException
    {
        public UploadNotFoundException() : base() { }
    }
}//END NS
