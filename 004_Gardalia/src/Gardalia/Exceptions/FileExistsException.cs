namespace Gardalia.Exceptions
{
    public class FileExistsException : GardaliaException
    {
        private string _fileid;
        /// <summary>
        /// The existing file's id is exposed through FileId and is not part of Message.
        /// </summary>
        public FileExistsException(string fileid) : base() {
            _fileid = fileid;
        }

        /// <summary>
        /// The id of the file that already exists
        /// </summary>
        public string FileId
        {
            get
            {
                return _fileid;
            }
        }

    }
}//END NS
