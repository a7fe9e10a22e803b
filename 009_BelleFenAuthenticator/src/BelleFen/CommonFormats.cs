/*
 * Shared custom format strings. The date/time formats use a 12-hour clock with an AM/PM
 * designator. The TimeSpan formats escape their separators with backslashes, which custom TimeSpan
 * format strings require for literal characters.
 */
namespace BelleFen
{
    /// <summary>
    /// Defines common date/time based format strings used throughout the system.
    /// </summary>
    internal static class CommonFormats
    {
        public const string TimeFormat = "hh:mm tt";
        public const string TimeWithSecondsFormat = "hh:mm:ss tt";

        public const string DateFormat = "yyyy-MM-dd";
        public const string DateWithTimeFormat = "(yyyy-MM-dd) hh:mm tt";
        public const string DateWithTimeWithSecondsFormat = "(yyyy-MM-dd) hh:mm:ss tt";

        public const string TimeSpanFormat = "dd\\.hh\\:mm\\:ss";
        public const string TimeSpanWithMsFormat = "hh\\:mm\\:ss\\.fff";
        public const string TimeSpanWithDaysFormat = "hh\\:mm\\:ss";
        public const string TimeSpanWithDaysAndMsFormat = "hh\\:mm\\:ss\\.fff";
    }
}
