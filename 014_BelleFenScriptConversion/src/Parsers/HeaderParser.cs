/*
 * Converts the header line that opens a script: a '$shellHeader:NAME$' marker in Generic, a
 * '#!/bin/NAME' line on Unix and MacOSX, and an exact 'echo off' or '@echo off' on WinNT. The
 * shell name is read from the source line, but only the Generic target carries it; the other
 * targets get a fixed header whatever the source was.
 */
using System;
using System.Text.RegularExpressions;

namespace BelleFen.ScriptConversion.Parsers
{
    internal class HeaderParser : ParserBase
    {
        protected override bool OnIsLineMatch(Platforms platform, string lineString)
        {
            switch (platform)
            {
                case Platforms.Generic:
                    return lineString.StartsWith("$shellHeader:", StringComparison.OrdinalIgnoreCase);
                case Platforms.Unix:
                case Platforms.MacOSX:
                    return lineString.StartsWith("#!/bin/", StringComparison.OrdinalIgnoreCase);
                case Platforms.WinNT:
                    // This is an equality test, not a prefix test, so a line like '@echo off &
                    // cls' is not a header.
                    return String.Equals(lineString, "@echo off", StringComparison.OrdinalIgnoreCase) || String.Equals(lineString, "echo off", StringComparison.OrdinalIgnoreCase);
                default:
                    throw new NotImplementedException();
            }
        }

        protected override string OnConvertToPlatform(Script script, Platforms platformFrom, Platforms platformTo, string lineString, bool reverse)
        {
            var shellType = String.Empty;
            switch (platformFrom)
            {
                case Platforms.Generic:
                    // '$shellHeader:bash$' gives 'bash'; without a closing '$' the match fails and
                    // the name is empty.
                    var matchHeGeneric = Regex.Match(lineString, @"(?i)\s*\$shellHeader:(?<SHELL>.*)\$", RegexOptions.Compiled);
                    shellType = matchHeGeneric.Groups["SHELL"].Value;
                    break;
                case Platforms.Unix:
                case Platforms.MacOSX:
                    // '#!/bin/bash' gives 'bash', and '#!/bin/sh -e' gives 'sh -e'.
                    var matchHeUnix = Regex.Match(lineString, @"(?i)\s*\#\!\/bin\/(?<SHELL>.*)", RegexOptions.Compiled);
                    shellType = matchHeUnix.Groups["SHELL"].Value;
                    break;
                case Platforms.WinNT:
                    // A WinNT header names no shell, so 'cmd' is used.
                    shellType = "cmd";
                    break;
                default:
                    throw new NotImplementedException();
            }

            switch (platformTo)
            {
                case Platforms.Generic:
                    return String.Format("$shellHeader:{0}$", shellType);
                case Platforms.MacOSX:
                    return "#!/bin/sh";
                case Platforms.Unix:
                    return "#!/bin/bash";
                case Platforms.WinNT:
                    return "@echo off";
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
