/*
 * Marks an assembly, possibly several times, with an upgrader and up to four legacy version
 * strings, stored as a set of distinct text values rather than parsed versions.
 */
using System;
using System.Collections.Generic;

namespace BelleFen.Application.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class UpgraderLegacyVersionAttribute : UpgraderAttribute
    {
        private readonly HashSet<string> m_legacyVersions = new HashSet<string>();

        public UpgraderLegacyVersionAttribute(string id, string name, string filename, string legacyVersion1,
            string legacyVersion2 = null, string legacyVersion3 = null, string legacyVersion4 = null)
            : base(id, name, filename)
        {
            // legacyVersion1 is added unconditionally, null included; the optional versions are
            // skipped when null or empty, and repeats collapse, so ("1.0", "1.0") stores one
            // entry.
            m_legacyVersions.Add(legacyVersion1);
            if (!String.IsNullOrEmpty(legacyVersion2))
            {
                m_legacyVersions.Add(legacyVersion2);
            }
            if (!String.IsNullOrEmpty(legacyVersion3))
            {
                m_legacyVersions.Add(legacyVersion3);
            }
            if (!String.IsNullOrEmpty(legacyVersion4))
            {
                m_legacyVersions.Add(legacyVersion4);
            }
        }

        /// <summary>
        /// Returns the set itself; HashSet does not guarantee enumeration in argument order.
        /// </summary>
        public IEnumerable<String> LegacyVersions { get { return m_legacyVersions; } }
    }
}
