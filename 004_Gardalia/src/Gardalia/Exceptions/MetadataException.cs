namespace Gardalia.Exceptions
{
    /// <summary>
    /// Metadata operation exception
    /// </summary>
    public class MetadataException : GardaliaException
    {
        /// <summary>
        /// The message should describe the metadata operation that failed.
        /// </summary>
        public MetadataException(string message) : base(message) { }
    }
}
