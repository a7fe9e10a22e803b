using System;

namespace BelleFen.Logging
{
  /// <summary>
  /// Each level is its own bit, so several levels can be combined in one mask.
  /// </summary>
  [Flags]
  public enum LogLevels
    : ulong
  {
    Silent = 1, // "Silent": no log takes it by default
    Critical = 2, // "Critical"
    Minimal = 4, // "Minimal"
    Limited = 8, // "Limited"
    Normal = 16, // "Normal"
    Debug = 32, // "Debug"
    Excessive = 64, // "Excessive"
  };
  
  [Flags]
  public enum LogTypes
    : ulong
  {
    Info = 2,
    Notice = 4,
    Warning = 8,
    Exception = 16,
    Header = 32,
    Background = 64,
    Debug = 128,
    Normal = Info,
    Informational = Info
  };
}
