/*
 * Describes the framework an assembly belongs to: a name, a description and its supported
 * operating systems. A flags value is translated into matching System.PlatformID entries, which is
 * what Platforms exposes.
 */
using System;
using System.Collections.Generic;
using BelleFen.Util.Extensions;

namespace BelleFen.Application.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class FrameworkAttribute : Attribute
    {
        /// <summary>
        /// Casts an int to the flags enum and delegates; bits matching none of the three checked
        /// flags add no platform.
        /// </summary>
        public FrameworkAttribute(string name, string description, int frameworkPlatforms)
            : this(name, description, (FrameworkPlatforms)frameworkPlatforms)
        {
        }

        public FrameworkAttribute(string name, string description, FrameworkPlatforms frameworkPlatforms)
        {
            Name = name;
            Description = description;
            // Each flag reported as set adds one PlatformID, in the order Windows, MacOSX, Unix,
            // with Linux mapped to Unix; e.g. Windows|Linux yields [Win32NT, Unix], and no set
            // flags leaves the list empty.
            List<PlatformID> platformIds = new List<PlatformID>();

            // Windows
            if (frameworkPlatforms.HasFlag<FrameworkPlatforms>(FrameworkPlatforms.Windows))
            {
                platformIds.Add(PlatformID.Win32NT);
            }

            // OSX
            if (frameworkPlatforms.HasFlag<FrameworkPlatforms>(FrameworkPlatforms.MacOSX))
            {
                platformIds.Add(PlatformID.MacOSX);
            }

            // Linux
            if (frameworkPlatforms.HasFlag<FrameworkPlatforms>(FrameworkPlatforms.Linux))
            {
                platformIds.Add(PlatformID.Unix);
            }

            Platforms = platformIds;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public IEnumerable<PlatformID> Platforms { get; private set; }
    }
}
