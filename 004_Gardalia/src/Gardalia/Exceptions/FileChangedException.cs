/*
 * Bare GardaliaException subtype; its Message is whatever System.Exception supplies by default.
 */
namespace Gardalia.Exceptions
{
    public class FileChangedException : GardaliaException
    {
        public FileChangedException() : base() { }
    }
}//END NS
