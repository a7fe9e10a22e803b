using System;

namespace BelleFen.Copyright
{
    /// <summary>
    /// Used to specify the copyright of external projects used by this application.
    /// Multiple ExternalCopyrightAttribute instances can be applied for the one application.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ExternalCopyrightAttribute : Attribute
    {
        /// <summary>
        /// Create an instance of the ExternalCopyrightAttribute class.
        /// </summary>
        /// <param name="license">Name of the license to which the third party code conforms.</param>
        /// <param name="name">Name of the product, component, module, etc.</param>
        /// <param name="year">Optional, the copyright year.</param>
        /// <param name="copyright">Optional, the name of the copyright holder.</param>
        /// <param name="ownerUrl">Optional, the URL to the homepage of the product, component, module, etc.</param>
        /// <param name="sourceUrl">Optional, the URL to the source of the product, component, module, etc.</param>
        public ExternalCopyrightAttribute(License license,
                                          string name,
                                          string year = null,
                                          string copyright = null,
                                          string ownerUrl = null,
                                          string sourceUrl = null)
        {
            // Values are stored exactly as passed, with no validation. Optional fields stay null
            // when omitted, and LicenseText later substitutes them into the template placeholders.
            License = license;
            // Name is the key used for de-duplication in LicenseManager. When two attributes share
            // a name, only the first one found is kept, even if their licences differ.
            Name = name;
            Year = year;
            Copyright = copyright;
            OwnerUrl = ownerUrl;
            SourceUrl = sourceUrl;
        }

        /// <summary>
        /// Gets the name of th license the third party component conforms to.
        /// </summary>
        public License License { get; private set; }

        /// <summary>
        /// Gets the name of the product, component, module, etc.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the year the copyright for the component was declared (optional).
        /// </summary>
        public string Year { get; private set; }

        /// <summary>
        /// Gets the name of teh copyright holder (optional).
        /// </summary>
        public string Copyright { get; private set; }

        /// <summary>
        /// Gets the URL of the external code owner's home page.
        /// </summary>
        public string OwnerUrl { get; private set; }

        /// <summary>
        /// Gets the URL of the external code online repository.
        /// </summary>
        public string SourceUrl { get; private set; }
    }
}
