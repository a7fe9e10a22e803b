using System;
using System.Collections.Generic;
using System.IO;

namespace Gardalia.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Convenience method to wrap String.IsNullOrEmpty(someString) => someString.IsNullOrEmpty()
        /// </summary>
        public static bool IsNullOrEmpty(this string value)
        {
            return String.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Removes an added <c>"\\?\"</c> from the string.
        /// </summary>
        /// <param name="value">Initial string.</param>
        /// <returns>String without the <c>"\\?\"</c> at the beginning.</returns>
        public static string StripUnicodeMark(this string value)
        {
            // The length check leaves the bare prefix "\\?\" unchanged instead of turning it into
            // an empty string.
            if (value.StartsWith(@"\\?\") && value.Length > 4)
                return value.Substring(4);
            else
                return value;
        }

        /// <summary>
        /// Adds <c>"\\?\"</c> to the begining of the string, if it's not already there.
        /// </summary>
        /// <param name="value">Initial string.</param>
        /// <returns>"\\?\"-prepended string.</returns>
        public static string PrependUnicodeMark(this string value)
        {
            if (!value.StartsWith(@"\\?\"))
                return @"\\?\" + value;
            else
                return value;
        }

        /// <summary>
        /// Tests whether a specified path string contains a root and does not contain UNC prefix.
        /// </summary>
        /// <param name="path">Initial path string.</param>
        /// <returns></returns>
        public static bool IsPathRooted(this string path)
        {
            if (IsNullOrEmpty(path))
                return false;
            else
                return path[0] != '\\' && Path.IsPathRooted(path);
        }

        /// <summary>
        /// Returns the extension of the file, excluding the dot sign.
        /// </summary>
        /// <param name="path">Initial path string.</param>
        /// <returns>File extension without the dot sign.</returns>
        public static string FilenameExtension(this string path)
        {
            string extension = Path.GetExtension(path);

            if (IsNullOrEmpty(extension))
            {
                return extension;
            }
            else
            {
                // Path.GetExtension includes the dot, so ".txt" becomes "txt"; null or empty is
                // returned as is.
                return extension.Substring(1);
            }
        }

        public static string GetExtensionSafe(this string path)
        {
            try
            {
                return Path.GetExtension(path);
            }
            catch(ArgumentException)
            {
                // Path.GetExtension throws ArgumentException on invalid path characters in .NET
                // Framework 4.5; that case returns null instead of an extension.
                return null;
            }
        }

        /// <summary>
        /// Counts the number of occurrences of a character in a string
        /// </summary>
        /// <param name="value">string</param>
        /// <param name="needle">delim</param>
        /// <returns>number of times delim occurs</returns>
        public static int CountOccurrences(this string value, char needle)
        {
            char[] ca = value.ToCharArray();
            int ret = 0;
            for (int i = 0; i < ca.Length; i++)
            {
                if (ca[i] == needle)  
                    ret++;
            }
            return ret;
        }

        public static string GetDirectoryName(this string value)
        {
            string path = value;
            string oneLetter = Path.DirectorySeparatorChar.ToString();

            // Null or empty input maps to the root separator.
            if (string.IsNullOrEmpty(path))
                return oneLetter;

            if (path.StartsWith(oneLetter)) // UNC path - C#/.NET/Windows treat them as a weeeird animal
            {
                if (path.EndsWith(oneLetter))
                   path = path.Remove(path.Length - 1);

                int index = path.LastIndexOf(oneLetter);
                // Anything at index 0 or 1 is part of the leading separators, so the parent is the
                // root.
                if (index < 2) /*Leading / to ignore*/
                    return oneLetter;

                return path.Substring(0, index);
            }
            else
            {
                if (path.EndsWith(oneLetter))
                    path = path.Remove(path.Length - 1);

                int index = path.LastIndexOf(oneLetter);

                if (index == -1)
                    return Path.DirectorySeparatorChar == '/' ? string.Empty : value;
                else if( index == 2) /* root dir, hahaha */
                    return path.Substring(0, index + 1);
                else
                    return path.Substring(0, index);
            }
        }
    }
}
