/*
 * Marks an assembly, possibly several times, with an upgrader and up to four legacy names it is
 * also known by, kept as a set of distinct strings.
 */
using System;
using System.Collections.Generic;

namespace BelleFen.Application.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class UpgraderLegacyNameAttribute : UpgraderAttribute
    {
        /// <summary>
        /// Initialised at declaration, so it exists before the constructor body fills it.
        /// </summary>
        private readonly HashSet<string> m_legacyNames = new HashSet<string>();

        public UpgraderLegacyNameAttribute(string id, string name, string filename, string legacyName1,
            string legacyName2 = null, string legacyName3 = null, string legacyName4 = null)
            : base(id, name, filename)
        {
            // The first name is added even when null or empty; later ones only when non-empty, and
            // duplicates collapse, so ("x", "y", "x") gives two names.
            m_legacyNames.Add(legacyName1);
            if (!String.IsNullOrEmpty(legacyName2))
            {
                m_legacyNames.Add(legacyName2);
            }
            if (!String.IsNullOrEmpty(legacyName3))
            {
                m_legacyNames.Add(legacyName3);
            }
            if (!String.IsNullOrEmpty(legacyName4))
            {
                m_legacyNames.Add(legacyName4);
            }
        }

        public IEnumerable<String> LegacyNames { get { return m_legacyNames; } }
    }
}
