using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelleFen.ScriptConversion.Legacy
{
    /// <summary>
    /// Helpers for splitting legacy script text into lines, commands and arguments.
    /// </summary>
    internal static class Parsing
    {
        public static string GetNewLine(Platforms platform)
        {
            switch (platform)
            {
                case Platforms.Generic:
                case Platforms.WinNT:
                    return "\r\n";
                case Platforms.MacOSX:
                case Platforms.Unix:
                    // Mac and Unix content is split on a lone carriage return here.
                    return "\r";
                default:
                    return Environment.NewLine;
            }
        }

        public static string[] GetLines(Script script)
        {
            var newLine = GetNewLine(script.Platform);
            // Split works per character, so CRLF input gives an empty entry between every pair of
            // lines.
            return script.Content.Split(newLine.ToCharArray());
        }

        public static string GetCommand(string line)
        {
            // Returns the text before the first space, or the whole line when it has no space.
            return line.Contains(' ') ? line.Substring(0, line.IndexOf(' ')) : line;
        }

        public static string[] GetParts(string line)
        {
            // Splits on spaces that sit outside single- or double-quoted runs.
            return Regex.Split(line, "\\ (?=(?:[^\\']*\\'[^\\']*\\')*(?![^\\']*\\'))(?=(?:[^\\\"]*\\\"[^\\\"]*\\\")*(?![^\\\"]*\\\"))", RegexOptions.Compiled);
        }
    }
}
