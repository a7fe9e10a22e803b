/*
 * Shared format strings for DateTime and TimeSpan text.
 */
namespace BelleFen
{
    static class CommonFormats
    {
        /// <summary>
        /// hh is a 12-hour clock with tt for AM/PM, so 14:05 gives "02:05 PM" in en-US.
        /// </summary>
        public const string TimeFormat = "hh:mm tt";
        public const string TimeWithSecondsFormat = "hh:mm:ss tt";
        public const string DateFormat = "yyyy-MM-dd";
        public const string DateWithTimeFormat = "(yyyy-MM-dd) hh:mm tt";
        public const string DateWithTimeWithSecondsFormat = "(yyyy-MM-dd) hh:mm:ss tt";
        /// <summary>
        /// TimeSpan formats need their separators escaped, so 1 day 2:03:04 gives "01.02:03:04".
        /// </summary>
        public const string TimeSpanFormat = @"dd\.hh\:mm\:ss";
        public const string TimeSpanWithMsFormat = @"hh\:mm\:ss\.fff";
        public const string TimeSpanWithDaysFormat = @"hh\:mm\:ss";
        public const string TimeSpanWithDaysAndMsFormat = @"hh\:mm\:ss\.fff";
    }
}
