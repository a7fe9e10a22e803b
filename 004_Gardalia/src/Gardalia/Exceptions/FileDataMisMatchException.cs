namespace Gardalia.Exceptions
{
    /// <summary>
    ///The File owner does not match the uploaded data's owner
    /// </summary>
    public class FileDataMismatchException : GardaliaException
    {
        /// <summary>
        /// The owner mismatch is described only in the summary; no data is carried.
        /// </summary>
        public FileDataMismatchException() : base() { }
    }
}//END NS
