/*
 * Holds shared .NET custom format strings for dates, 12-hour clock times and time spans; the
 * backslashes make the time-span separators literal characters.
 */
namespace BelleFen
{
  static class CommonFormats
  {
    public const string
      TimeFormat = "hh:mm tt",
      TimeWithSecondsFormat = "hh:mm:ss tt",
      DateFormat = "yyyy-MM-dd",
      DateWithTimeFormat = "(yyyy-MM-dd) hh:mm tt",
      DateWithTimeWithSecondsFormat = "(yyyy-MM-dd) hh:mm:ss tt",
      TimeSpanFormat = @"dd\.hh\:mm\:ss",
      TimeSpanWithMsFormat = @"hh\:mm\:ss\.fff",
      TimeSpanWithDaysFormat = @"hh\:mm\:ss",
      TimeSpanWithDaysAndMsFormat = @"hh\:mm\:ss\.fff";
  }
}
