/*
 * Shared format strings for DateTime and TimeSpan values; the DateTime patterns use a 12-hour
 * clock with an AM/PM designator (tt).
 */
namespace BelleFen
{
	internal static class CommonFormats
	{
		#region Date / Time Formats

		public const string TimeFormat = "hh:mm tt";

		public const string TimeWithSecondsFormat = "hh:mm:ss tt";

		public const string DateFormat = "yyyy-MM-dd";

		public const string DateWithTimeFormat = "(yyyy-MM-dd) hh:mm tt";

		public const string DateWithTimeWithSecondsFormat = "(yyyy-MM-dd) hh:mm:ss tt";

		#endregion

		#region Timespan Formats

		/// <summary>
		/// Custom TimeSpan formats need their separators escaped; 1 day 2:03:04 renders as
		/// 01.02:03:04.
		/// </summary>
		public const string TimeSpanFormat = @"dd\.hh\:mm\:ss";

		public const string TimeSpanWithMsFormat = @"hh\:mm\:ss\.fff";

		public const string TimeSpanWithDaysFormat = @"hh\:mm\:ss";

		public const string TimeSpanWithDaysAndMsFormat = @"hh\:mm\:ss\.fff";

		#endregion
	}
}
