/*
 * Message-less GardaliaException subtype; its type alone carries meaning.
 */
namespace Gardalia.Exceptions
{
    public class StorageNotOnlineException : GardaliaException
    {
        public StorageNotOnlineException() : base() { }
    }
}//END NS
