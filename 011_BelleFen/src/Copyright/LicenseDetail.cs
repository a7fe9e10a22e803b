using System;
using System.Linq;
using System.Reflection;
using System.IO;

namespace BelleFen.Copyright
{
    /// <summary>
    /// Contains the information on license for a single project, component, module, etc.
    /// </summary>
    public sealed class LicenseDetail
    {
        private readonly ExternalCopyrightAttribute m_copyrightAttribute;

        /// <summary>
        /// Creates an instance of the LicenseDetail class.
        /// </summary>
        /// <param name="copyrightAttribute">The source attribute from which to rerieve the license details.</param>
        public LicenseDetail(ExternalCopyrightAttribute copyrightAttribute)
        {
            // The detail keeps a reference to the attribute and reads every property from it on
            // demand.
            m_copyrightAttribute = copyrightAttribute;
        }

        /// <summary>
        /// Gets the name of the product, component, module, etc.
        /// </summary>
        public string Name { get { return m_copyrightAttribute.Name; } }

        /// <summary>
        /// Gets the name of the license to which the code conforms.
        /// </summary>
        public License License { get { return m_copyrightAttribute.License; } }

        /// <summary>
        /// Gets the year when the copyright was applied to the code (optional).
        /// </summary>
        public string Year { get { return m_copyrightAttribute.Year; } }

        /// <summary>
        /// Gets the name of the copyright holder (optional).
        /// </summary>
        public string Copyright { get { return m_copyrightAttribute.Copyright; } }

        /// <summary>
        /// Gets the URL of the external code owner's home page.
        /// </summary>
        public string OwnerUrl { get { return m_copyrightAttribute.OwnerUrl; } }

        /// <summary>
        /// Gets the URL of the external code online repository.
        /// </summary>
        public string SourceUrl { get { return m_copyrightAttribute.SourceUrl; } }

        /// <summary>
        /// Gets the license content copyright notice.
        /// </summary>
        public string LicenseText
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                string resource = string.Format("{0}.Resources.Licenses.{1}.txt", assembly.GetName().Name, m_copyrightAttribute.License);
                // GetManifestResourceStream returns null when no resource matches. The
                // StreamReader constructor then throws ArgumentNullException.
                using (var licenseStream = assembly.GetManifestResourceStream(resource))
                {
                    using (var sr = new StreamReader(licenseStream))
                    {
                        string license = sr.ReadToEnd();
                        // This placeholder has no closing '$', unlike the others. Templates must
                        // use it in exactly this form.
                        license = license.Replace("$name", m_copyrightAttribute.Name);
                        // When the optional values are null, string.Replace with a null
                        // replacement removes the placeholder instead of leaving it in the text.
                        license = license.Replace("$year$", m_copyrightAttribute.Year);
                        license = license.Replace("$copyright$", m_copyrightAttribute.Copyright);
                        license = license.Replace("$ownerUrl$", m_copyrightAttribute.OwnerUrl);
                        license = license.Replace("$sourceUrl$", m_copyrightAttribute.SourceUrl);

                        return license;
                    }
                }
            }
        }
    }
}
