using System;
using System.IO;

namespace BelleFen.ScriptConversion.Parsers
{
    /// <summary>
    /// Base parser class
    /// </summary>
    public abstract class ParserBase
    {
        /// <summary>
        /// Determines whether [is line match] [the specified platform].
        /// </summary>
        /// <param name="platform">The platform.</param>
        /// <param name="lineString">The line string.</param>
        /// <returns>
        /// 	<c>true</c> if [is line match] [the specified platform]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsLineMatch(Platforms platform, string lineString)
        {
            // The line is trimmed before matching, so parsers never see leading or trailing
            // whitespace.
            lineString = lineString.TrimEnd(new[] { '\r', '\n' }).Trim();
            return OnIsLineMatch(platform, lineString);
        }

        /// <summary>
        /// Called when [is line match].
        /// </summary>
        /// <param name="platform">The platform.</param>
        /// <param name="lineString">The line string.</param>
        /// <returns></returns>
        protected abstract bool OnIsLineMatch(Platforms platform, string lineString);

        /// <summary>
        /// Converts to platform.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="platformFrom">The platform from.</param>
        /// <param name="platformTo">The platform to.</param>
        /// <param name="lineString">The line string.</param>
        /// <param name="reverse">if set to <c>true</c> [reverse].</param>
        /// <returns></returns>
        public string ConvertToPlatform(Script script, Platforms platformFrom, Platforms platformTo, string lineString, bool reverse = false)
        {
            // Only trailing CR and LF are stripped here, so a converter gets the line's leading
            // whitespace even though matching ignored it.
            lineString = lineString.TrimEnd(new[] { '\r', '\n' });
            // Calling with a line this parser does not claim throws ArgumentException instead of
            // returning null.
            if (!IsLineMatch(platformFrom, lineString))
                throw new ArgumentException("Invalid line string provided");
            // When source and target platforms are the same the line is returned unchanged and the
            // subclass converter is never called.
            return platformFrom == platformTo ? lineString : OnConvertToPlatform(script, platformFrom, platformTo, lineString, reverse);
        }

        /// <summary>
        /// Called when [convert to platform].
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="platformFrom">The platform from.</param>
        /// <param name="platformTo">The platform to.</param>
        /// <param name="lineString">The line string.</param>
        /// <param name="reverse">if set to <c>true</c> [reverse].</param>
        /// <returns></returns>
        protected abstract string OnConvertToPlatform(Script script, Platforms platformFrom, Platforms platformTo, string lineString, bool reverse);

        /// <summary>
        /// Allows you to prepend stuff to the script.
        /// </summary>
        /// <param name="script">script</param>
        /// <param name="platform">platform</param>
        /// <param name="stringWriter"></param>
        public virtual void PrependScript(Script script, Platforms platform, StringWriter stringWriter)
        {
        }

        /// <summary>
        /// Allows you to append stuff to the script.
        /// </summary>
        /// <param name="script">script</param>
        /// <param name="platform">platform</param>
        /// <param name="stringWriter"></param>
        public virtual void AppendScript(Script script, Platforms platform, StringWriter stringWriter)
        {
        }
    }
}
