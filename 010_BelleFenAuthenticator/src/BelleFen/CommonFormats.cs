/*
 * Holds shared format strings for DateTime and TimeSpan values, so dates, times and durations
 * render the same way wherever they are used.
 */
namespace BelleFen
{
	internal static class CommonFormats
	{
		/// <summary>
		/// hh is the 12-hour clock and tt the AM/PM designator, so 13:05 shows as 01:05 PM in an
		/// English culture.
		/// </summary>
		public const string TimeFormat = "hh:mm tt";
		public const string TimeWithSecondsFormat = "hh:mm:ss tt";
		public const string DateFormat = "yyyy-MM-dd";
		public const string DateWithTimeFormat = "(yyyy-MM-dd) hh:mm tt";
		public const string DateWithTimeWithSecondsFormat = "(yyyy-MM-dd) hh:mm:ss tt";
		/// <summary>
		/// For TimeSpan, "dd\.hh\:mm\:ss" shows 1 day 3 h 4 min 5 s as 01.03:04:05.
		/// </summary>
		public const string TimeSpanFormat = @"dd\.hh\:mm\:ss";
		public const string TimeSpanWithMsFormat = @"hh\:mm\:ss\.fff";
		public const string TimeSpanWithDaysFormat = @"hh\:mm\:ss";
		public const string TimeSpanWithDaysAndMsFormat = @"hh\:mm\:ss\.fff";
	}
}
