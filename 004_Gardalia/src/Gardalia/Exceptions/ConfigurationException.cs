namespace Gardalia.Exceptions
{
    /// <summary>
    /// Thrown when a component cannot access the local configuration files
    /// </summary>
    public class ConfigurationException : GardaliaException
    {
        /// <summary>
        /// The message should name which configuration could not be accessed.
        /// </summary>
        public ConfigurationException(string message) : base(message) { }
    }
}
