/*
 * Abstract base for upgrader attributes, holding an ID, a name and a filename that subclasses pass
 * through their constructors.
 */
using System;
using BelleFen.Util.Extensions;

namespace BelleFen.Application.Attributes
{
    public abstract class UpgraderAttribute : Attribute
    {
        /// <summary>
        /// Readonly fields set once in the constructor; no value is checked, so nulls are kept as
        /// given.
        /// </summary>
        private readonly string m_id;
        private readonly string m_name;
        private readonly string m_filename;

        public UpgraderAttribute(string id, string name, string filename)
        {
            m_id = id;
            m_name = name;
            m_filename = filename;
        }

        public string ID { get { return m_id; } }

        public string Name { get { return m_name; } }

        public string Filename { get { return m_filename; } }
    }
}
