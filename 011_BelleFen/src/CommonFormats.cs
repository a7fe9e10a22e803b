/*
 * Holds shared .NET custom format strings for dates, times and time spans.
 */
namespace BelleFen
{
    internal static class CommonFormats
    {
        /// <summary>
        /// hh is a 12-hour clock, so tt adds the AM/PM designator; 14:05 renders as 02:05 PM.
        /// </summary>
        public const string TimeFormat = "hh:mm tt";
        public const string TimeWithSecondsFormat = "hh:mm:ss tt";
        public const string DateFormat = "yyyy-MM-dd";
        public const string DateWithTimeFormat = "(yyyy-MM-dd) hh:mm tt";
        public const string DateWithTimeWithSecondsFormat = "(yyyy-MM-dd) hh:mm:ss tt";
        /// <summary>
        /// TimeSpan formats need backslash-escaped separators; 1 day 2:03:04 renders as
        /// 01.02:03:04.
        /// </summary>
        public const string TimeSpanFormat = "dd\\.hh\\:mm\\:ss";
        public const string TimeSpanWithMsFormat = "hh\\:mm\\:ss\\.fff";
        public const string TimeSpanWithDaysFormat = "hh\\:mm\\:ss";
        public const string TimeSpanWithDaysAndMsFormat = "hh\\:mm\\:ss\\.fff";
    }
}
