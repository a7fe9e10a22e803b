/*
 * Parameterless GardaliaException subtype carrying no data; only its type is informative.
 */
namespace Gardalia.Exceptions
{
    public class FileUploadCompleteException : GardaliaException
    {
        public FileUploadCompleteException() : base() { }
    }
}//END NS
