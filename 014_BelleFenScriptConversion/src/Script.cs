/*
 * Holds a script as Generic lines and renders it for any platform. The constructor reads source
 * lines, hands each to the first matching parser in the shared Parsers list, converts it to
 * Generic and rewrites known variable references. ToString runs the reverse path, wrapped in a
 * fixed header and each parser's PrependScript and AppendScript output. State, Variables and
 * Replacements belong to the instance and are shared with the parsers in both passes: parsers
 * record flags and variable names, and Replacements are applied last to every output line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelleFen.ScriptConversion.Parsers;
using BelleFen.Util.Extensions;
using BelleFen.Util.Processes;
using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;
using Path = BelleFen.Util.FileSystem.Path;

namespace BelleFen.ScriptConversion
{
    public class Script
    {
        /// <summary>
        /// This list is shared by all instances and tried in order, since the first parser whose
        /// IsLineMatch succeeds converts the line; e.g. 'echo off' on WinNT goes to EchoLineParser
        /// before HeaderParser sees it. UnknownLineParser stays last as the fallback.
        /// </summary>
        internal static readonly List<ParserBase> Parsers;

        static Script()
        {
            Parsers = new List<ParserBase>();
            Parsers.Add(new BlankLineParser());
            Parsers.Add(new CommentsParser());
            Parsers.Add(new EchoLineParser());
            Parsers.Add(new HeaderParser());
            Parsers.Add(new NetworkMountParser());
            Parsers.Add(new SetVariableParser());
            Parsers.Add(new UnknownLineParser());
        }

        public static string CurrentPlatformExtension
        {
            // The current system's platform id is cast to Platforms; an id outside the four named
            // values makes GetPlatformExtension throw.
            get { return GetPlatformExtension((Platforms)OperatingSystem.PlatformID); }
        }

        public static string GetPlatformExtension(Platforms platform)
        {
            switch (platform)
            {
                case Platforms.Generic:
                    return ".script";
                case Platforms.Unix:
                case Platforms.MacOSX:
                    return ".sh";
                case Platforms.WinNT:
                    return ".bat";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The file is read whole and closed before the lines are parsed.
        /// </summary>
        public Script(Platforms platform, string filename, bool throwOnUnknownLines = false)
            : this(platform, new StringReader(File.ReadAllText(filename)), throwOnUnknownLines)
        {
        }

        public Script(Platforms platform, Stream stream, bool throwOnUnknownLines = false)
            : this(platform, new StreamReader(stream), throwOnUnknownLines)
        {
        }

        /// <summary>
        /// A free-form per-instance store that the parsers read and write, e.g.
        /// NetworkMountParser's 'HasMountLine' flag and the optional 'username' and 'password'.
        /// </summary>
        private readonly Dictionary<String, object> m_state = new Dictionary<String, object>();
        /// <summary>
        /// Literal text swaps, matched ignoring case, applied to each rendered line after variable
        /// rewriting.
        /// </summary>
        private readonly Dictionary<String, String> m_replacements = new Dictionary<String, String>();
        private readonly List<String> m_variables = new List<String>();
        /// <summary>
        /// The parsed script, one Generic line per kept source line, in source order.
        /// </summary>
        private readonly List<String> m_linesGeneric = new List<String>();

        public Script(Platforms platform, TextReader textReader, bool throwOnUnknownLines = false)
        {
            // PATH and USERNAME are known before the first line, so a reference like %PATH% is
            // rewritten even though the script never sets it.
            m_variables.Add("PATH");
            m_variables.Add("USERNAME");
            while (textReader.Peek() != -1)
            {
                var linePlatform = textReader.ReadLine();
                var parser = Parsers.FirstOrDefault(p => p.IsLineMatch(platform, linePlatform));
                var lineGeneric = "$unconverted$";
                if (parser == null)
                {
                    if (throwOnUnknownLines)
                        throw new NotImplementedException("Script contains lines that we cannot parse!");
                    lineGeneric = string.Format("$unknown:{0}$ {1}", platform, linePlatform);
                }
                else
                {
                    // A Generic source comes back unchanged here, since ConvertToPlatform skips
                    // conversion when both platforms match.
                    lineGeneric = parser.ConvertToPlatform(this, platform, Platforms.Generic, linePlatform);
                }
                // A null result drops the line; an empty string is kept as a blank line.
                if (lineGeneric != null)
                {
                    // For example, a WinNT 'ECHO %PATH%' is stored as 'ECHO $var:PATH$'.
                    lineGeneric = ReplaceVariables(platform, Platforms.Generic, lineGeneric);
                    m_linesGeneric.Add(lineGeneric);
                }
            }
        }

        public IDictionary<string, object> State
        {
            get { return m_state; }
        }

        public IDictionary<String, String> Replacements
        {
            get { return m_replacements; }
        }

        internal List<String> Variables
        {
            get { return m_variables; }
        }

        private string ReplaceVariables(Platforms platformFrom, Platforms platformTo, string lineString)
        {
            // When both sides are the same platform, nothing is rewritten; otherwise each known
            // name goes from the source reference form to the target form, e.g. '$var:PATH$'
            // becomes '%PATH%' for WinNT and '$PATH' for Unix.
            if (platformFrom != platformTo)
            {
                // Longer names are replaced first, so a shorter name that prefixes a longer one,
                // like $P and $PATH, does not rewrite part of it.
                foreach (var variable in m_variables.OrderByDescending(v => v.Length))
                {
                    var oldVariable = variable;
                    switch (platformFrom)
                    {
                        case Platforms.Generic:
                            oldVariable = string.Format("$var:{0}$", variable);
                            break;
                        case Platforms.Unix:
                        case Platforms.MacOSX:
                            oldVariable = String.Format("${0}", variable);
                            break;
                        case Platforms.WinNT:
                            oldVariable = String.Format("%{0}%", variable);
                            break;
                    }
                    var newVariable = variable;
                    switch (platformTo)
                    {
                        case Platforms.Generic:
                            newVariable = string.Format("$var:{0}$", variable);
                            break;
                        case Platforms.Unix:
                        case Platforms.MacOSX:
                            newVariable = String.Format("${0}", variable);
                            break;
                        case Platforms.WinNT:
                            newVariable = String.Format("%{0}%", variable);
                            break;
                    }
                    lineString = lineString.ReplaceIgnoreCase(oldVariable, newVariable);
                }
            }
            return lineString;
        }

        /// <summary>
        /// Entries run in the dictionary's enumeration order, so a value that contains a later key
        /// is replaced again.
        /// </summary>
        private string DoReplacements(string lineString)
        {
            foreach (var replacement in m_replacements)
            {
                lineString = lineString.ReplaceIgnoreCase(replacement.Key, replacement.Value);
            }
            return lineString;
        }

        /// <summary>
        /// The script is written to a temp file with the current platform's extension and syntax,
        /// then run; the finally block deletes the file even when writing or running throws, unless
        /// delete is false.
        /// </summary>
        public bool ExecuteScript(bool elevate = false, bool silent = false, bool reverse = false, bool delete = true)
        {
            var scriptPath = Path.GetTempFilename(CurrentPlatformExtension, true);
            try
            {
                ToFile(scriptPath, reverse);
                return Execution.ExecuteScript(scriptPath, elevate, silent);
            }
            finally
            {
                if (delete && File.Exists(scriptPath))
                    File.Delete(scriptPath);
            }
        }

        /// <summary>
        /// Renders the script for the target platform and parses that text into a new Script, whose
        /// State and Replacements start empty.
        /// </summary>
        public Script ToScript(Platforms platform, bool reverse = false, bool throwOnUnknownLines = false)
        {
            var content = ToString(platform, reverse);
            return new Script(platform, new StringReader(content), throwOnUnknownLines);
        }

        public void ToFile(string filename, bool reverse = false, bool append = false)
        {
            ToFile((Platforms)OperatingSystem.PlatformID, filename, reverse, append);
        }

        public void ToFile(Platforms platform, string filename, bool reverse = false, bool append = false)
        {
            using (var fileStream = new FileStream(filename, append ? FileMode.Append : FileMode.Create))
            {
                // ASCII encoding writes any non-ASCII character as '?'.
                using (var streamWriter = new StreamWriter(fileStream, Encoding.ASCII))
                {
                    // A leading line break keeps the appended header from joining the file's last
                    // line.
                    if (append)
                        streamWriter.WriteLine();
                    var content = ToString(platform, reverse);
                    streamWriter.Write(content);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }
        }

        public string ToString(Platforms platform, bool reverse = false)
        {
            using (var stringWriter = new StringWriter())
            {
                // The header is written before anything else; a platform value with no case writes
                // none.
                switch (platform)
                {
                    case Platforms.Generic:
                        stringWriter.WriteLine("$header$");
                        break;
                    case Platforms.MacOSX:
                        stringWriter.WriteLine("#!/bin/sh");
                        break;
                    case Platforms.Unix:
                        stringWriter.WriteLine("#!/bin/bash");
                        break;
                    case Platforms.WinNT:
                        stringWriter.WriteLine("@ECHO OFF");
                        break;
                }
                // Each parser may emit support code, such as the net_use function, ahead of the
                // lines that use it.
                foreach (var parser in Parsers)
                {
                    parser.PrependScript(this, platform, stringWriter);
                }
                foreach (var lineGeneric in m_linesGeneric)
                {
                    // UnknownLineParser accepts any Generic line that no other parser takes, so a
                    // match is expected for every stored line.
                    var parser = Parsers.FirstOrDefault(p => p.IsLineMatch(Platforms.Generic, lineGeneric));
                    if (parser == null)
                        throw new NotImplementedException("Script contains lines that we cannot parse! (This should NOT happen!!!)");
                    // reverse is passed through so that parsers such as NetworkMountParser can
                    // emit the undoing command.
                    var linePlatform = parser.ConvertToPlatform(this, Platforms.Generic, platform, lineGeneric, reverse);
                    if (linePlatform != null)
                    {
                        // Variable references are put in target form before Replacements run, so
                        // replacement keys see e.g. '%PATH%' rather than '$var:PATH$'.
                        linePlatform = ReplaceVariables(Platforms.Generic, platform, linePlatform);
                        linePlatform = DoReplacements(linePlatform);
                        stringWriter.WriteLine(linePlatform);
                    }
                }
                foreach (var parser in Parsers)
                {
                    parser.AppendScript(this, platform, stringWriter);
                }
                var content = stringWriter.ToString();
                return content;
            }
        }

        public override string ToString()
        {
            var platform = (Platforms)OperatingSystem.PlatformID;
            return ToString(platform);
        }
    }
}
