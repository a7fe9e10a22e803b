using System;

namespace BelleFen.ScriptConversion.Parsers
{
    /// <summary>
    /// Echo lines match on every platform; converted for Unix or MacOSX the command word becomes
    /// the shell's lower-case echo, otherwise they pass through untouched.
    /// </summary>
    internal class EchoLineParser : ParserBase
    {
        protected override bool OnIsLineMatch(Platforms platform, string lineString)
        {
            switch (platform)
            {
                case Platforms.Generic:
                case Platforms.WinNT:
                case Platforms.Unix:
                case Platforms.MacOSX:
                    return lineString.StartsWith("echo ", StringComparison.OrdinalIgnoreCase);
                default:
                    throw new NotImplementedException();
            }
        }

        protected override string OnConvertToPlatform(Script script, Platforms platformFrom, Platforms platformTo, string lineString, bool reverse)
        {
            if (platformTo == Platforms.Unix || platformTo == Platforms.MacOSX)
                return "echo" + lineString.TrimStart().Substring(4);
            return lineString;
        }
    }
}
