using System;

namespace BelleFen.Application.Attributes
{
  /// <summary>
  /// Supported platforms for an application framework.
  /// </summary>
  [Flags]
  public enum FrameworkPlatforms
  {
    /// <summary>A unknown or unspecified platform.</summary>
    Unknown = 0,
    /// <summary>Microsoft Windows.</summary>
    Windows = 2,

    /// <summary>Mac OS X.</summary>
    MacOSX = 4,
    
    /// <summary>Linux.</summary>
    Linux = 8,
    // All platforms.
    All = Windows | MacOSX | Linux,
  }
}
