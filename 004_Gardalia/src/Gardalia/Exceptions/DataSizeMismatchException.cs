/*
 * GardaliaException subtype without message or fields, distinguished purely by type.
 */
namespace Gardalia.Exceptions
{
    public class DataSizeMismatchException : GardaliaException
    {
        public DataSizeMismatchException() : base() { }
    }
}//END NS
