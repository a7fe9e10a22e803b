/*
 * Records a single GUID for an assembly, parsed from its string form when the attribute is built.
 */
using System;
using BelleFen.Util.Extensions;

namespace BelleFen.Application.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class ApplicationGuidAttribute : Attribute
    {
        public ApplicationGuidAttribute(string guid)
        {
            // A malformed or null string throws here, when the attribute is instantiated, not
            // later when the Guid is read.
            Guid = new Guid(guid);
        }

        public Guid Guid { get; private set; }
    }
}
