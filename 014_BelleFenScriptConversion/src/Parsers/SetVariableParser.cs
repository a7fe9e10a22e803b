/*
 * Converts variable assignments between '$set:NAME$ VALUE' in Generic, 'NAME=VALUE' on Unix and
 * MacOSX, and 'SET NAME=VALUE' on WinNT. Every conversion also records the name in the script's
 * Variables list, which Script.ReplaceVariables uses to rewrite references to it in this line and
 * later ones.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BelleFen.Util.Extensions;

namespace BelleFen.ScriptConversion.Parsers
{
    internal class SetVariableParser : ParserBase
    {
        protected override bool OnIsLineMatch(Platforms platform, string lineString)
        {
            switch (platform)
            {
                case Platforms.Generic:
                    return lineString.StartsWith("$set:", StringComparison.OrdinalIgnoreCase);
                case Platforms.Unix:
                case Platforms.MacOSX:
                    // A shell line with exactly one '=' that starts with a bare NAME= counts as an assignment.
                    return lineString.Count('=') == 1 && Regex.IsMatch(lineString, @"^\s*[A-Za-z_][A-Za-z0-9_]*=");
                case Platforms.WinNT:
                    return lineString.StartsWith("SET ", StringComparison.OrdinalIgnoreCase);
                default:
                    throw new NotImplementedException();
            }
        }

        protected override string OnConvertToPlatform(Script script, Platforms platformFrom, Platforms platformTo, string lineString, bool reverse)
        {
            var variableName = string.Empty;
            var variableValue = string.Empty;
            // Each branch reads a name and a value; a failed match leaves both empty, since an
            // unmatched group's Value is an empty string.
            switch (platformFrom)
            {
                case Platforms.Generic:
                    // NAME is lazy, so it runs to the first "$" that is followed by whitespace.
                    var matchSetGeneric = Regex.Match(lineString, @"(?i)\s*\$set:(?<NAME>.*?)\$\s(?<VALUE>.*)", RegexOptions.Compiled);
                    variableName = matchSetGeneric.Groups["NAME"].Value;
                    variableValue = matchSetGeneric.Groups["VALUE"].Value;
                    break;
                case Platforms.Unix:
                case Platforms.MacOSX:
                    // The match test guarantees exactly one '=', so 'FOO=bar baz' gives name 'FOO'
                    // and value 'bar baz'.
                    var matchSetUnix = Regex.Match(lineString, @"(?i)(?<NAME>.*)=(?<VALUE>.*)", RegexOptions.Compiled);
                    variableName = matchSetUnix.Groups["NAME"].Value;
                    variableValue = matchSetUnix.Groups["VALUE"].Value;
                    break;
                case Platforms.WinNT:
                    // 'SET HOME=C:\data' gives name 'HOME' and value 'C:\data'.
                    var matchSetWinNT = Regex.Match(lineString, @"(?i)\s*SET\s(?<NAME>.*)(?:\s*)=(?:\s*)(?<VALUE>.*)", RegexOptions.Compiled);
                    variableName = matchSetWinNT.Groups["NAME"].Value;
                    variableValue = matchSetWinNT.Groups["VALUE"].Value;
                    break;
                default:
                    throw new NotImplementedException();
            }

            // List.Contains compares case-sensitively, so 'Path' is added next to the seeded
            // 'PATH'.
            if (!script.Variables.Contains(variableName))
                script.Variables.Add(variableName);
            switch (platformTo)
            {
                case Platforms.Generic:
                    return String.Format("$set:{0}$ {1}", variableName, variableValue);
                case Platforms.Unix:
                case Platforms.MacOSX:
                    // Only the shell form quotes the value, so a value with spaces stays one word,
                    // e.g. name FOO and value 'a b' give FOO="a b".
                    return String.Format("{0}=\"{1}\"", variableName, variableValue);
                case Platforms.WinNT:
                    return String.Format("SET {0}={1}", variableName, variableValue);
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
