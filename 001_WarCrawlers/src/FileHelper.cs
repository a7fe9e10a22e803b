/*
 * Converts backslashes in a path to the platform's directory separator.
 */
using System;

namespace WarCrawlers
{
  public static class FileHelper
  {
    public static string CleanPath(string path)
    {
      return path.Replace( '\\', System.IO.Path.DirectorySeparatorChar );
    }
  }
}
