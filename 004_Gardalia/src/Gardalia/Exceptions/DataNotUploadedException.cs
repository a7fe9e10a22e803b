/*
 * Parameterless GardaliaException subtype; a catch on GardaliaException also receives it.
 */
namespace Gardalia.Exceptions
{
    public class DataNotUploadedException : GardaliaException
    {
        public DataNotUploadedException() : base() { }
    }
}//END NS
