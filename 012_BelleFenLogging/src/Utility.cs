/*
 * Builds fixed-width status lines and name/value lines and passes each to Log.WriteLine with
 * indent 0, returning its result. Each method first builds a composite format string from the
 * width constants, where doubled braces survive that first String.Format as literal braces. It
 * then fills that string through FormatWithLimits. The overloads taking three fixed arguments wrap
 * them, nulls included, in an array and forward to the params overloads.
 */
using System;

using BelleFen.Util.Extensions;

namespace BelleFen.Logging
{
  public static class Utility
  {
    private const int c_maxLineLength = 115;
    private const int c_indentLength = 2;

    /// <summary>
    /// Width the main text is padded to before the status bracket, which holds 25 characters.
    /// </summary>
    private const int c_mainLength = 88;
    private const int c_mainSpacingLength = 2;
    
    private const int c_statusLength = 25;
    private const int c_statusSpacingLength = 2;

    /// <summary>
    /// With 79 the template becomes "{0}{1}: {2,-79}".
    /// </summary>
    private const string c_mainDescriptionFormatString = "{{0}}{{1}}: {{2,-{0}}}";
    private const string c_mainFormatString = "{{0}}{{1,-{0}}}";
    private const string c_statusFormatString = "{{0,-{0}}}[{{1,-{1}}}]";
    
    private const int c_nameLength = 57;
    private const int c_nameSpacing = 2;
    
    /// <summary>
    /// With widths 53 and 56 this becomes "{0}{1,-53}[{2,-56}]".
    /// </summary>
    private const string c_valueFormatString = "{{0}}{{1,-{0}}}[{{2,-{1}}}]";
    
    private const int c_nameWithTypeLength = 38;
    private const int c_nameWithTypeSpacing = 4;
    private const int c_valueTypeLength = 38;
    
    private const string c_valueWithTypeFormatString = "{{0}}{{1,-{0}}}[{{2,-{1}}}][{{3,-{2}}}]";

    /// <summary>
    /// All three arguments, nulls included, go to the params overload as one array.
    /// </summary>
    public static long WriteStatus(LogGroup group = null,
                                   LogLevels logLevel = LogLevels.Normal,
                                   LogTypes logType = LogTypes.Info,
                                   long? lineNumber = null,
                                   int indent = 0, 
                                   string module = null,
                                   string description = null, 
                                   string status = null, object arg0 = null, object arg1 = null, object arg2 = null)
    {
      return WriteStatus(group, logLevel, logType, lineNumber, indent, module, description, status, new [] { arg0, arg1, arg2 });
    }

    public static long WriteStatus(LogGroup group = null,
                                   LogLevels logLevel = LogLevels.Normal,
                                   LogTypes logType = LogTypes.Info,
                                   long? lineNumber = null,
                                   int indent = 0, 
                                   string module = null,
                                   string description = null, 
                                   string status = null, params object[] args)
    {
      // Module, description and status are each required; null or empty throws ArgumentException
      // naming that parameter.
      if (String.IsNullOrEmpty(module))
      {
        throw new ArgumentException("Parameter Required", "module");
      }

      if (String.IsNullOrEmpty(description))
      {
        throw new ArgumentException("Parameter Required", "description");
      }

      if (String.IsNullOrEmpty(status))
      {
        throw new ArgumentException("Parameter Required", "status");
      }

      // Each indent level is two spaces, built into the text itself.
      var
        indentSpacing = indent * 2;

      var
        readDescriptionLen = module.Length;

      // Indent 1 (2 spaces) with module "Net" gives 88 - (2 + 3 + 2 + 2) = 79 characters for the
      // description, clamped at 0 for long input.
      var
        freeSpace = Math.Max(0, c_mainLength - (indentSpacing + readDescriptionLen + 2 + 2));

      var
        mainDescriptionFormat = String.Format(c_mainDescriptionFormatString, freeSpace);
      // Becomes "{0,-88}[{1,-25}]": the main part is padded to 88, then the status is bracketed in
      // 25.
      var
        statusFormat = String.Format(c_statusFormatString, c_mainLength, c_statusLength);

      var
        indentStr = new string(' ', indentSpacing);

      var
        mainDescription = mainDescriptionFormat.FormatWithLimits(indentStr, module, description);

      // The status text is itself the format string for args.
      var
        statusDescription = status.FormatWithLimits(args);

      var
        statusLine = statusFormat.FormatWithLimits(mainDescription, statusDescription);

      // Indent 0 is passed because the indent is already inside statusLine.
      return Log.WriteLine(group, logLevel, logType, lineNumber, indent: 0, text: statusLine);
    }

    public static long WriteStatus(LogGroup group = null,
                                   LogLevels logLevel = LogLevels.Normal,
                                   LogTypes logType = LogTypes.Info,
                                   long? lineNumber = null,
                                   int indent = 0, 
                                   string main = null,
                                   string status = null, object arg0 = null, object arg1 = null, object arg2 = null)
    {
      // Forwards all three arguments as one array, nulls included.
      return WriteStatus(group, logLevel, logType, lineNumber, indent, main, status, new [] { arg0, arg1, arg2 });
    }
    
    public static long WriteStatus(LogGroup group = null,
                                   LogLevels logLevel = LogLevels.Normal,
                                   LogTypes logType = LogTypes.Info,
                                   long? lineNumber = null,
                                   int indent = 0, 
                                   string main = null,
                                   string status = null, params object[] args)
    {
      // Main and status are required; null or empty throws ArgumentException naming that
      // parameter.
      if (String.IsNullOrEmpty(main))
      {
        throw new ArgumentException("Parameter Required", "main");
      }

      if (String.IsNullOrEmpty(status))
      {
        throw new ArgumentException("Parameter Required", "status");
      }

      var
        indentSpacing = indent * 2;

      var
        readDescriptionLen = main.Length;

      // With indent 0 and a 10-character main this gives 88 - 14 = 74, so the template becomes
      // "{0}{1,-74}".
      var
        freeSpace = Math.Max(0, c_mainLength - (indentSpacing + readDescriptionLen + 2 + 2));

      var
        mainDescriptionFormat = String.Format(c_mainFormatString, freeSpace);
      var
        statusFormat = String.Format(c_statusFormatString, c_mainLength, c_statusLength);

      var
        indentStr = new string(' ', indentSpacing);

      var
        mainDescription = mainDescriptionFormat.FormatWithLimits(indentStr, main);

      var
        statusDescription = status.FormatWithLimits(args);

      var
        statusLine = statusFormat.FormatWithLimits(mainDescription, statusDescription);

      return Log.WriteLine(group, logLevel, logType, lineNumber, indent: 0, text: statusLine);
    }

    /// <summary>
    /// Renders the value by its type, then aligns the name and value, plus the type when asked, in
    /// bracketed columns.
    /// </summary>
    public static long WriteValue(LogGroup group = null,
                                  LogLevels logLevel = LogLevels.Normal,
                                  LogTypes logType = LogTypes.Info,
                                  long? lineNumber = null,
                                  int indent = 0, 
                                  string name = null, 
                                  object value = null,
                                  bool showValueType = false)
    {
      if (String.IsNullOrEmpty(name))
      {
        throw new ArgumentException("Parameter Required", "name");
      }

      string
        valueStr;
      // Checked first, so later branches never see null.
      if (value == null)
      {
        valueStr = "(null)";
      }
      else if (value is DateTime?)
      {
        var
          temp = (DateTime?)value;

        // Prints the date in parentheses followed by a 12-hour time with seconds and AM/PM.
        valueStr = temp != null ? String.Format("{0:(yyyy-MM-dd) hh:mm:ss tt}", value) : "(never)";
      }
      else if (value is DateTime)
      {
        valueStr = String.Format("{0:(yyyy-MM-dd) hh:mm:ss tt}", value);
      }
      else if (value is TimeSpan)
      {
        // Prints hours, minutes, seconds and milliseconds, e.g. 00:01:05.250 for 65.25 seconds.
        valueStr = String.Format(@"{0:hh\:mm\:ss\.fff}", value);
      }
      else if (value is Int16 || value is Int32 || value is Int64 ||
               value is UInt16 || value is UInt32 || value is UInt64)
      {
        // Integer types get group separators, e.g. 1234567 as "1,234,567" in a culture using
        // commas; other numeric types fall through to ToString.
        valueStr = String.Format("{0:#,##0}", value);
      }
      else if (value.ToString().IsMultiLined())
      {
        // Multi-line text keeps only its first line, marked "(ML)".
        valueStr = "(ML)" + value.ToString().FirstLine();
      }
      else
      {
        valueStr = value.ToString();
      }

      var
        indentSpacing = indent * 2;

      var
        indentStr = new string(' ', indentSpacing);

      
      if (showValueType)
      {
        // The full type name from GetType, e.g. System.Int32.
        var
          valueType = value == null ? "(null)" : value.GetType().ToString();

        var lenValue = c_valueTypeLength - 3;
        // Indent 1 gives "{0}{1,-36}[{2,-38}][{3,-35}]": indent plus name fills 38, then type and
        // value columns.
        var formatString = String.Format(c_valueWithTypeFormatString, c_nameWithTypeLength - indentSpacing, c_nameWithTypeLength, lenValue);

        var
          valueWithTypeLine = formatString.FormatWithLimits(indentStr, name, valueType, valueStr);

        return Log.WriteLine(group, logLevel, logType, lineNumber, 0, valueWithTypeLine);
      }
      else
      {
        // Indent 2 (4 spaces) gives "{0}{1,-53}[{2,-56}]", keeping indent plus name at 57
        // characters so value brackets line up.
        var lenValue = c_nameLength - 1;
        var formatString = String.Format(c_valueFormatString, c_nameLength - indentSpacing, lenValue);

        var
          valueLine = formatString.FormatWithLimits(indentStr, name, valueStr);

        return Log.WriteLine(group, logLevel, logType, lineNumber, 0, valueLine);
      }
    }
  }
}
