/*
 * Holds shared .NET custom format strings for DateTime and TimeSpan values; the combined
 * date-and-time strings are built at compile time from the date and time pieces.
 */
namespace BelleFen {
    static class CommonFormats {
        public const string TimeFormat = "hh:mm tt";
        public const string TimeWithSecondsFormat = "hh:mm:ss tt";
        public const string DateFormat = "yyyy-MM-dd";
        public const string DateWithTimeFormat = "(" + CommonFormats.DateFormat + ") " + CommonFormats.TimeFormat;
        public const string DateWithTimeWithSecondsFormat = "(" + CommonFormats.DateFormat + ") " + CommonFormats.TimeWithSecondsFormat;
        /// <summary>
        /// TimeSpan custom formats require backslashes before literal separators such as ':' and
        /// '.'.
        /// </summary>
        public const string TimeSpanFormat = @"dd\.hh\:mm\:ss";
        public const string TimeSpanWithMsFormat = @"hh\:mm\:ss\.fff";
        public const string TimeSpanWithDaysFormat = @"hh\:mm\:ss";
        public const string TimeSpanWithDaysAndMsFormat = @"hh\:mm\:ss\.fff";
    }
}
