namespace BelleFen
{
    /// <summary>
    /// Date and time format strings in .NET custom format syntax.
    /// </summary>
    internal static class CommonFormats
    {
        /// <summary>
        /// ISO 8601 format staggered time format.
        /// </summary>
        /// <remarks>
        /// Example: 11:37 PM
        /// </remarks>
        public const string TimeFormat = "hh:mm tt";

        /// <summary>
        /// ISO 8601 format staggered time format with seconds.
        /// </summary>
        /// <remarks>
        /// Example: 05:37:42 AM
        /// </remarks>
        public const string TimeWithSecondsFormat = "hh:mm:ss tt";

        /// <summary>
        /// ISO 8601 format staggered date format.
        /// </summary>
        /// <remarks>
        /// Example: 2010-08-09
        /// </remarks>
        public const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// ISO 8601 format staggered date and time format.
        /// </summary>
        /// <remarks>
        /// Example: (2010-08-09)  2:07 PM
        /// </remarks>
        public const string DateWithTimeFormat = "(yyyy-MM-dd) hh:mm tt";

        /// <summary>
        /// ISO 8601 format staggered date and time format with seconds.
        /// </summary>
        /// <remarks>
        /// Example: (2010-08-09) 02:07:35 PM
        /// </remarks>
        public const string DateWithTimeWithSecondsFormat = "(yyyy-MM-dd) hh:mm:ss tt";

        /// <summary>
        /// ISO 8601 format staggered time span format.
        /// </summary>
        /// <remarks>
        /// Example: 21.23:04:10
        /// </remarks>
        public const string TimeSpanFormat = "dd\\.hh\\:mm\\:ss";

        /// <summary>
        /// ISO 8601 format staggered time span format with millisenconds.
        /// </summary>
        /// <remarks>
        /// Example: 23:04:10.476
        /// </remarks>
        public const string TimeSpanWithMsFormat = "hh\\:mm\\:ss\\.fff";

        /// <summary>
        /// ISO 8601 format staggered time span with days format.
        /// </summary>
        /// <remarks>
        /// Example: 1440:04:10
        /// </remarks>
        public const string TimeSpanWithDaysFormat = "hh\\:mm\\:ss";

        /// <summary>
        /// ISO 8601 format staggered time span with days and millisenconds format.
        /// </summary>
        /// <remarks>
        /// Example: 34560:04:10.476
        /// </remarks>
        public const string TimeSpanWithDaysAndMsFormat = "hh\\:mm\\:ss\\.fff";
    }
}
