/*
 * Declares a file dependency for an assembly, possibly many times, with a filename, separate
 * client and server paths, and a flag for whether it is always updated.
 */
using System;
using BelleFen.Util.Extensions;

namespace BelleFen.Application.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyFileAttribute : Attribute
    {
        public DependencyFileAttribute(String filename, String clientPath = null, String serverPath = null,
            Boolean alwaysUpdate = false)
        {
            Filename = filename;
            // A null or empty path falls back to the filename, so ("a.dll") gives ClientPath and
            // ServerPath both "a.dll"; the paths are null only if the filename is.
            ClientPath = String.IsNullOrEmpty(clientPath) ? filename : clientPath;
            ServerPath = String.IsNullOrEmpty(serverPath) ? filename : serverPath;
            AlwaysUpdate = alwaysUpdate;
        }

        public String Filename { get; private set; }
        public String ClientPath { get; private set; }
        public String ServerPath { get; private set; }

        public Boolean AlwaysUpdate { get; private set; }
    }
}
