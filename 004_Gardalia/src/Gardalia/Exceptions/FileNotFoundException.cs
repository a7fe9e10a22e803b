/*
 * GardaliaException subtype with no message, separate from System.IO.FileNotFoundException despite
 * the name.
 */
namespace Gardalia.Exceptions
{
    public class FileNotFoundException : GardaliaException
    {
        public FileNotFoundException() : base() { }
    }
}//END NS
