namespace BelleFen.ScriptConversion.Legacy
{
    /// <summary>
    /// Immutable pair of a platform and its raw text.
    /// </summary>
    public class Script
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Script"/> class.
        /// </summary>
        /// <param name="platform">The platform.</param>
        /// <param name="content">The content.</param>
        public Script(Platforms platform, string content)
        {
            Platform = platform;
            Content = content;
        }

        /// <summary>
        /// Gets the platform.
        /// </summary>
        /// <value>The platform.</value>
        public Platforms Platform { get; private set; }

        /// <summary>
        /// Gets the content.
        /// </summary>
        /// <value>The content.</value>
        public string Content { get; private set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents this instance.</returns>
        public override string ToString()
        {
            // Returns the raw text only, without the platform.
            return Content;
        }
    }
}
