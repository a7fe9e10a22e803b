/*
 * Converts comment lines between the '#' form of Generic, Unix and MacOSX and the 'REM ' form of
 * WinNT. A WinNT source is first rewritten to the '#' form and then joins the shared branch. That
 * branch keeps the line for '#' targets, or turns its first '#' back into 'REM ' for WinNT.
 */
using System;
using BelleFen.Util.Extensions;

namespace BelleFen.ScriptConversion.Parsers
{
    /// <summary>
    /// Comments parser
    /// </summary>
    internal class CommentsParser : ParserBase
    {
        protected override bool OnIsLineMatch(Platforms platform, string lineString)
        {
            switch (platform)
            {
                case Platforms.Generic:
                case Platforms.Unix:
                case Platforms.MacOSX:
                    return lineString.StartsWith("#");
                case Platforms.WinNT:
                    // The trailing space is required, so 'REMARK' or a bare 'REM' does not match
                    // here.
                    return lineString.StartsWith("REM ", StringComparison.OrdinalIgnoreCase);
                default:
                    throw new NotImplementedException();
            }
        }

        protected override string OnConvertToPlatform(Script script, Platforms platformFrom, Platforms platformTo, string lineString, bool reverse)
        {
            switch (platformFrom)
            {
                case Platforms.WinNT:
                    // The match ignores case, so 'rem note' becomes '#note'.
                    lineString = lineString.ReplaceIgnoreCase("REM ", "#");
                    // C# has no fall-through between cases, so goto hands the rewritten line to
                    // the shared branch.
                    goto case Platforms.Generic;
                case Platforms.Generic:
                case Platforms.Unix:
                case Platforms.MacOSX:
                    switch (platformTo)
                    {
                        case Platforms.Generic:
                        case Platforms.Unix:
                        case Platforms.MacOSX:
                            return lineString;
                        case Platforms.WinNT:
                            // The first '#' in the line becomes "REM "; any inside the comment
                            // text are kept.
                            int hashIndex = lineString.IndexOf('#');
                            if (hashIndex >= 0) lineString = lineString.Remove(hashIndex, 1).Insert(hashIndex, "REM ");
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    return lineString;
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
