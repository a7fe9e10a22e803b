/*
 * Abstract view of one directory listing entry, with name, size, times and attributes supplied by
 * subclasses. Hidden and temporary status are derived here from the attribute flags.
 */
using System;
using System.IO;

namespace Gardalia.Objects
{
    public abstract class DirectoryEntry
    {
        public abstract FileAttributes Attributes { get; }

        public bool IsHidden
        {
            // Tests a single bit, so other flags set alongside Hidden do not change the result.
            get { return ((Attributes & FileAttributes.Hidden) == FileAttributes.Hidden); }
        }

        public bool IsTemporary
        {
            get { return ((Attributes & FileAttributes.Temporary) == FileAttributes.Temporary); }
        }

        public abstract bool IsDirectory { get; }

        public abstract bool IsSystemFile { get; }

        public abstract string Name { get; }

        public abstract string FullName { get; }

        public abstract long Length { get; }

        public abstract DateTime LastWriteTime { get; }

        public abstract DateTime CreationTime { get; }
    }
}
