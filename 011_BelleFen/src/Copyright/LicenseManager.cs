using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BelleFen.Copyright
{
    /// <summary>
    /// Contains cross-manifestscope methods for retrieving all license information that needs to be communicated from the application.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Gets all of the license information for the application from all of the assemblies in the current app domain and their dependent assemblies.
        /// </summary>
        /// <returns>An enumerable list of LicenceDetail items.</returns>
        public static IEnumerable<LicenseDetail> GetLicenses()
        {
            var licenses = new List<LicenseDetail>();

            // Each loaded assembly starts a walk with its own visited list, so shared dependencies
            // may be walked again. The de-duplication by name keeps the output unique.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var a in assemblies)
                GetLicenses(licenses, a);

            return licenses;
        }

        /// <summary>
        /// Gets all of the license information for the application from the specificded source assembly and its dependent assemblies.
        /// </summary>
        /// <param name="assembly">The source assembly for gathering license information.</param>
        /// <returns>An enumerable list of LicenceDetail items.</returns>
        public static IEnumerable<LicenseDetail> GetLicenses(Assembly assembly)
        {
            var licenses = new List<LicenseDetail>();

            GetLicenses(licenses, assembly);

            return licenses;
        }

        private static void GetLicenses(List<LicenseDetail> licenses, Assembly assembly, List<Assembly> checkedAssemblies = null)
        {
            if (checkedAssemblies == null)
                checkedAssemblies = new List<Assembly>();

            // The visited list stops infinite recursion on reference cycles.
            if (!checkedAssemblies.Any(a => a == assembly))
            {
                checkedAssemblies.Add(assembly);

                var lics = assembly.GetCustomAttributes(typeof(ExternalCopyrightAttribute), false)
                                   .Select(ca => new LicenseDetail((ExternalCopyrightAttribute)ca));
                foreach (var license in lics)
                {
                    // The first declaration of a name wins, so the result depends on the order in
                    // which assemblies are visited.
                    if (!licenses.Any(l => l.Name == license.Name))
                        licenses.Add(license);
                }

                // A referenced assembly is followed only if it is already loaded in the current
                // app domain. Unloaded references are skipped, not loaded.
                var allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                var referencedAssemblies = assembly.GetReferencedAssemblies();

                foreach (var referencedAssembly in referencedAssemblies)
                {
                    // Matching uses the simple name only, so the first loaded assembly with that
                    // name is used whatever its version.
                    var a = allAssemblies.FirstOrDefault(a1 => a1.GetName().Name == referencedAssembly.Name);
                    if (a != null && a != assembly)
                        GetLicenses(licenses, a, checkedAssemblies);
                }
            }
        }
    }
}
