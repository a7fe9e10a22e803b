/*
 * Stores up to four former configuration names for an assembly as a set of distinct strings.
 */
using System;
using System.Collections.Generic;

namespace BelleFen.Application.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class LegacyConfigNamesAttribute : Attribute
    {
        public LegacyConfigNamesAttribute(string name1, string name2 = null, string name3 = null,
            string name4 = null)
        {
            // name1 is always added, even if null or empty; the optional names are added only when
            // non-empty, and the HashSet drops duplicates, so ("a", "a") yields one name.
            HashSet<string> names = new HashSet<string>();
            names.Add(name1);
            if (!String.IsNullOrEmpty(name2))
            {
                names.Add(name2);
            }
            if (!String.IsNullOrEmpty(name3))
            {
                names.Add(name3);
            }
            if (!String.IsNullOrEmpty(name4))
            {
                names.Add(name4);
            }
            Names = names;
        }

        public IEnumerable<String> Names { get; private set; }
    }
}
