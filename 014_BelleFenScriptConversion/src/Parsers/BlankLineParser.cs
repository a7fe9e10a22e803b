/*
 * Matches lines that are empty once the base class has trimmed them, so whitespace-only lines
 * count, and turns each into an empty line.
 */
namespace BelleFen.ScriptConversion.Parsers
{
    internal class BlankLineParser : ParserBase
    {
        protected override bool OnIsLineMatch(Platforms platform, string lineString)
        {
            return string.IsNullOrEmpty(lineString);
        }

        protected override string OnConvertToPlatform(Script script, Platforms platformFrom, Platforms platformTo, string lineString, bool reverse)
        {
            return string.Empty;
        }
    }
}
