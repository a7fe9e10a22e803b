/*
 * Rewrites a WinNT batch script into an older marker-based generic form, one line at a time.
 * Convert splits the content on Parsing's newline for the source platform. It passes the array to
 * a per-platform routine that rewrites each entry in place, then joins the entries with that same
 * newline into a new Generic Script. A Generic script is returned as the same instance, and a
 * platform without a case throws NotImplementedException.
 */
using System;
using System.Text.RegularExpressions;
using BelleFen.Util.Extensions;

namespace BelleFen.ScriptConversion.Legacy
{
    public static class Generic
    {
        public static Script Convert(Script script)
        {
            var lines = Parsing.GetLines(script);

            switch (script.Platform)
            {
                case Platforms.Generic:
                    return script;
                case Platforms.WinNT:
                    ConvertFromWinNT(ref lines);
                    break;
                case Platforms.MacOSX:
                    ConvertFromMacOSX(ref lines);
                    break;
                default:
                    throw new NotImplementedException();
            }
            // The join uses the source platform's newline, so a WinNT script keeps its CRLF line
            // ends in the Generic result.
            var newLine = Parsing.GetNewLine(script.Platform);
            var content = String.Join(newLine, lines);
            return new Script(Platforms.Generic, content);
        }

        private static void ConvertFromWinNT(ref string[] lines)
        {
            const StringComparison comparisonType = StringComparison.OrdinalIgnoreCase;

            for (var index = 0; index < lines.Length; index++)
            {
                // Trimming first lets every prefix test below see the command at the start of the
                // line.
                var lineGeneric = lines[index].Trim();

                if (lineGeneric.StartsWith("echo off", comparisonType) || lineGeneric.StartsWith("@echo off", comparisonType))
                    lineGeneric = string.Empty;

                if (lineGeneric.StartsWith("rem ", comparisonType))
                    lineGeneric = lineGeneric.ReplaceLength(0, 4, "# ");

                // A 'set ' line gets the '#set_variable# ' marker in place of its keyword, e.g.
                // 'set X=1' becomes '#set_variable# X=1'.
                if (lineGeneric.StartsWith("set ", comparisonType))
                    lineGeneric = lineGeneric.ReplaceLength(0, 4, "#set_variable# ");

                // A line that a rule above has already rewritten to start with '#' is skipped, so
                // one assignment carries the marker once.
                if (!lineGeneric.StartsWith("#") && lineGeneric.Count('=') == 1)
                    lineGeneric = lineGeneric.Insert(0, "#set_variable# ");

                // The eight-character 'net use ' keyword becomes the remove marker when '/delete'
                // appears anywhere in the line, and the add marker otherwise; the switches are
                // stripped afterwards.
                if (lineGeneric.StartsWith("net use ", comparisonType))
                {
                    if (lineGeneric.ContainsIgnoreCase("/delete"))
                        lineGeneric = lineGeneric.ReplaceLength(0, 8, "#network_map_remove# ");
                    else
                        lineGeneric = lineGeneric.ReplaceLength(0, 8, "#network_map_add# ");
                    lineGeneric = lineGeneric.RemoveIgnoreCase(" /persistent:yes");
                    lineGeneric = lineGeneric.RemoveIgnoreCase(" /persistent:no");
                    lineGeneric = lineGeneric.RemoveIgnoreCase(" /y");
                }

                if (lineGeneric.StartsWith("pause", comparisonType))
                    lineGeneric = lineGeneric.ReplaceLength(0, 5, "#pause#");

                // A line that no rule rewrote is kept but tagged, e.g. 'copy a b' becomes '#WinNT
                // copy a b'; an emptied echo-off line stays empty.
                if (!(string.IsNullOrEmpty(lineGeneric) || lineGeneric.StartsWith("#")))
                    lineGeneric = lineGeneric.Insert(0, "#WinNT ");

                // References are converted only when the '%' count is even, e.g. '#WinNT echo %A%'
                // becomes '#WinNT echo $A$', while a line with one stray '%' is left as it is.
                if (lineGeneric.Count('%')%2 == 0)
                {
                    // The lazy group stops at the next '%', so "%A% and %B%" gives two matches
                    // with the groups "A" and "B".
                    var regex = new Regex("%(.*?)%", RegexOptions.Compiled);
                    var matches = regex.Matches(lineGeneric);
                    foreach (Match match in matches)
                    {
                        var tempVariable = match.Groups[1].Value;
                        var oldValue = String.Format("%{0}%", tempVariable);
                        var newValue = String.Format("${0}$", tempVariable);
                        lineGeneric = lineGeneric.ReplaceIgnoreCase(oldValue, newValue);
                    }
                }

                lines[index] = lineGeneric;
            }
        }

        private static void ConvertFromMacOSX(ref string[] lines)
        {
            throw new NotImplementedException();
        }
    }
}
