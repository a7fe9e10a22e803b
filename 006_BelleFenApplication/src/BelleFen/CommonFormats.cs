using System;

namespace BelleFen
{
  /// <summary>
  /// Defines the common data and time formats used through out the application.
  /// </summary>
  internal static class CommonFormats
  {
    /// <summary>Format string used to display time.</summary>
    public const String TimeFormat = "hh:mm tt";

    /// <summary>Format string used to display time.</summary>
    public const String TimeWithSecondsFormat = "hh:mm:ss tt";

    /// <summary>Format string used to display dats.</summary>
    public const String DateFormat = "yyyy-MM-dd";

    /// <summary>Format string used to display a date time.</summary>
    public const String DateWithTimeFormat = "(yyyy-MM-dd) hh:mm tt";

    /// <summary>Format string used to display a date time with seconds.</summary>
    public const String DateWithTimeWithSecondsFormat = "(yyyy-MM-dd) hh:mm:ss tt";

    /// <summary>Format string used to display a short timespan.</summary>
    public const String TimeSpanFormat = @"dd\.hh\:mm\:ss";

    /// <summary>Format string used to display a short timespan with milliseconds.</summary>
    public const String TimeSpanWithMsFormat = @"hh\:mm\:ss\.fff";

    /// <summary>Format string used to display a long timespan.</summary>
    public const String TimeSpanWithDaysFormat = @"hh\:mm\:ss";

    /// <summary>Format string used to display a long timespan with milliseconds.</summary>
    public const String TimeSpanWithDaysAndMsFormat = @"hh\:mm\:ss\.fff";
  }
}
