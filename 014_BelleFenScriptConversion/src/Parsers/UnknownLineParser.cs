/*
 * Serves as the fallback parser: a line matches when no other registered parser accepts it, or
 * when it is already a Generic '<UNKNOWN>' line. Conversion keeps the original text and its
 * platform, so the line comes back verbatim on that platform and as a comment elsewhere.
 */
using System;
using BelleFen.Util.Strings;

namespace BelleFen.ScriptConversion.Parsers
{
    internal class UnknownLineParser : ParserBase
    {
        protected override bool OnIsLineMatch(Platforms platform, string lineString)
        {
            var matchOneParser = false;
            foreach (var parser in Script.Parsers)
            {
                // Skipping itself stops IsLineMatch from calling back into this method without
                // end.
                if (parser is UnknownLineParser)
                    continue;
                matchOneParser |= parser.IsLineMatch(platform, lineString);
            }
            return !matchOneParser || lineString.StartsWith("<UNKNOWN>", StringComparison.OrdinalIgnoreCase);
        }

        protected override string OnConvertToPlatform(Script script, Platforms platformFrom, Platforms platformTo, string lineString, bool reverse)
        {
            var originalPlatform = Platforms.Generic;
            var originalString = string.Empty;
            if (platformFrom == Platforms.Generic)
            {
                var arguments = ArgumentsParser.Split(lineString);
                // For '<UNKNOWN> WinNT "xcopy a b"', the platform name parses back into WinNT and
                // the text is 'xcopy a b'; from there a Unix target gets '# WinNT "xcopy a b"'.
                originalPlatform = (Platforms)Enum.Parse(typeof(Platforms), arguments[1]);
                originalString = arguments[2];
            }
            else
            {
                originalPlatform = platformFrom;
                originalString = lineString;
            }

            if (platformTo == Platforms.Generic)
                return String.Format("<UNKNOWN> {0} \"{1}\"", originalPlatform, originalString);
            else if (platformTo == originalPlatform)
                return originalString;
            else if (platformTo == Platforms.MacOSX || platformTo == Platforms.Unix)
                return String.Format("# {0} \"{1}\"", originalPlatform, originalString);
            else if (platformTo == Platforms.WinNT)
                return String.Format("REM {0} \"{1}\"", originalPlatform, originalString);

            throw new NotImplementedException();
        }
    }
}
