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
                    // Mac and Unix content is split on a lone line feed here.
                    return "\n";
                default:
                    return Environment.NewLine;
            }
        }

        public static string[] GetLines(Script script)
        {
            var newLine = GetNewLine(script.Platform);
            // Split on the whole newline sequence, so CRLF input yields one entry per line.
            return script.Content.Split(new[] { newLine }, StringSplitOptions.None);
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
