/*
 * GardaliaException subtype that must be given a message at construction.
 */
namespace Gardalia.Exceptions
{
    public class StorageOfflineException : GardaliaException
    {
        public StorageOfflineException(string msg) : base(msg) { }
    }
}//END NS
