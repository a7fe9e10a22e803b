namespace BelleFen
{
	/// <summary>
	/// A collection of common Date and Time formats.
	/// </summary>
	internal static class CommonFormats
	{
		/// <summary>
		/// The shortform time format.
		/// </summary>
		public const string TimeFormat = @"hh:mm tt";

		/// <summary>
		/// The long form time format.
		/// </summary>
		public const string TimeWithSecondsFormat = @"hh:mm:ss tt";

		/// <summary>
		/// The shortform date format.
		/// </summary>
		public const string DateFormat = @"yyyy-MM-dd";

		/// <summary>
		/// The date with shortform time format.
		/// </summary>
		public const string DateWithTimeFormat = @"(yyyy-MM-dd) hh:mm tt";

		/// <summary>
		/// The date with long form time format.
		/// </summary>
		public const string DateWithTimeWithSecondsFormat = @"(yyyy-MM-dd) hh:mm:ss tt";

		/// <summary>
		/// The shortform timespan format.
		/// </summary>
		public const string TimeSpanFormat = @"dd\.hh\:mm\:ss";

		/// <summary>
		/// The timespan with milliseconds format.
		/// </summary>
		public const string TimeSpanWithMsFormat = @"hh\:mm\:ss\.fff";

		/// <summary>
		/// The timespan with days format.
		/// </summary>
		public const string TimeSpanWithDaysFormat = @"hh\:mm\:ss";

		/// <summary>
		/// The timespan with days and ms format.
		/// </summary>
		public const string TimeSpanWithDaysAndMsFormat = @"hh\:mm\:ss\.fff";
	}
}
