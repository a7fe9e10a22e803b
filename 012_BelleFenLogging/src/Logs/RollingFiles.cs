/*
 * Writes log lines to files in a per-platform directory, naming each file from the entry assembly
 * name, a date and the static rolling mode. The static constructor resolves the directory once per
 * process, calls AllowEveryoneToPaths on it and its parent, and creates it. WriteLine calls
 * Internal_WriteLine at once on the caller's thread. Internal_WriteLine keeps one open
 * FileStream/StreamWriter pair as instance state and reopens it whenever the computed path
 * changes. In Size mode it first renames a full file, and before each reopen it deletes the oldest
 * matching files. Dispose stops the queue timer, then closes the writer before the stream.
 */
namespace BelleFen.Logging.Logs
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  
  using Util.Extensions;

  public class RollingFiles
    : LogBase
  {
    private const bool
      c_queueEnabled = false;
    
    private const int
      c_queueTickRate = 10; // milliseconds

    private const string
      c_fileExtension = "log";
    
    /// <summary>
    /// c_maxLogCount is how many files matching "Name.*.log" survive pruning; c_maxLogSize is the
    /// length at which Size mode archives the open file.
    /// </summary>
    private const int
      c_maxLogCount = 20,
      c_maxLogSize = 5242880; // bytes (5 * 1024 * 1024 = 5 MB)

    /// <summary>
    /// Resolved once by the static constructor and read through LogPath for every path built below.
    /// </summary>
    private static readonly string
      m_logPath;
    
    /// <summary>
    /// Used both as the file-name prefix and in the pruning search pattern.
    /// </summary>
    private static readonly string
      m_entryAssemblyName;
    
    /// <summary>
    /// Captured once per process; DateTimeRun names every file by it as
    /// "Name.yyyy-MM-dd.HH-mm-ss.log", so one run writes one file.
    /// </summary>
    private static readonly DateTime
      m_runTime;
    
    /// <summary>
    /// Static, so setting RollingMode changes file naming for all instances from their next write.
    /// </summary>
    private static RollingModeTypes
      m_rollingMode;

    /// <summary>
    /// ProcessId adds the process id after the date; Size keeps the date name plus numbered
    /// archives; DateCurrent uses one file per local date of the item; DateTimeRun uses one file
    /// per process start.
    /// </summary>
    public enum RollingModeTypes
      : int
    {
      ProcessId,
      Size,
      DateCurrent,
      DateTimeRun
    }

    /// <summary>
    /// On platforms other than those listed, the throw makes type initialization fail, so any use
    /// of the class fails as well.
    /// </summary>
    static RollingFiles()
    {
      m_entryAssemblyName = Assembly.GetEntryAssembly().GetNameString();
      m_runTime = DateTime.Now;
      m_rollingMode = RollingModeTypes.DateTimeRun;
      
      switch (SystemInformation.OperatingSystem.PlatformID)
      {
        case SystemInformation.PlatformID.Win32NT:
          var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
          m_logPath = Util.FileSystem.Path.Combine(commonAppData, "BelleFen", "Logs");
          // A non-interactive process, such as a Windows service, rolls daily by item date instead
          // of once per run.
          if (!Environment.UserInteractive)
          {
            m_rollingMode = RollingModeTypes.DateCurrent;
          }

          break;
          
        case SystemInformation.PlatformID.MacOSX:
          const string
            macLogPath = "/Library/Application Support";

          m_logPath = Util.FileSystem.Path.Combine(macLogPath, "BelleFen", "Logs");
          break;

        case SystemInformation.PlatformID.Unix:
          const string
            unixLogPath = "/var/opt";

          m_logPath = Util.FileSystem.Path.Combine(unixLogPath, "BelleFen", "Logs");
          break;
        
        default:
          throw new PlatformNotSupportedException();
      }

      // The parent "BelleFen" folder gets AllowEveryoneToPaths before Logs is created under it,
      // and Logs gets the same after creation.
      string commonAppDataFldr = Util.FileSystem.Path.GetDirectoryName(m_logPath);
      Util.FileSystem.Utilities.AllowEveryoneToPaths(commonAppDataFldr);
      
      Util.FileSystem.Utilities.CreateIfNotExists(m_logPath);
      Util.FileSystem.Utilities.AllowEveryoneToPaths(m_logPath);
    }

    public RollingFiles()
    {
      // Takes every level except Silent and Excessive.
      LogLevel = LogLevels.Critical | LogLevels.Minimal | LogLevels.Limited | LogLevels.Normal | LogLevels.Debug;
    }
    
    public override string Description
    {
      get
      {
        return String.Format("Writes Lines & Exceptions to Rolling Log Files (Mode: {0})", m_rollingMode);
      }
    }

    public override string AdditionalInformation
    {
      get
      {
        using (System.IO.StringWriter writer = new System.IO.StringWriter())
        {
          writer.WriteLine("Mode: {0}", m_rollingMode);
          writer.WriteLine("Path: {0}", LogPath);
          // Shows null until the first line opens a file.
          writer.WriteLine("Current File: {0}", m_fileStream != null ? m_fileStream.Name : null);
          writer.Write(base.AdditionalInformation);

          return writer.ToString();
        }
      }
    }

    public static string LogPath
    {
      get
      {
        return m_logPath;
      }
    }

    public static RollingModeTypes RollingMode
    {
      get 
      { 
        return m_rollingMode; 
      }

      set
      {
        m_rollingMode = value;
      }
    }

    protected internal override void WriteLine(LogItemLine logItem)
    {
      Internal_WriteLine(logItem);
    }

    /// <summary>
    /// Items queued here are written in FIFO order by OnQueueTick; the lock guards only each
    /// Dequeue.
    /// </summary>
    private readonly Queue<LogItemLine>
      m_queueItems = new Queue<LogItemLine>();

    private
    readonly System.Threading.Timer
      m_timerQueue;

    /// <summary>
    /// Timer callback that drains the queue inside a TimerPause scope built from the timer and tick
    /// rate; the empty catch means a failing write ends the drain without the exception leaving the
    /// callback.
    /// </summary>
    private void OnQueueTick(object state)
    {
      using (new Util.Threading.TimerPause(m_timerQueue, c_queueTickRate))
      {
        try
        {
          LogItemLine
            queueItem = null;
          
          while (m_queueItems.Count != 0)
          {
            lock (m_queueItems)
            {
              queueItem = m_queueItems.Dequeue();
            }

            Internal_WriteLine(queueItem);
          }
        }
        catch { }
      }
    }

    /// <summary>
    /// The open target file; its Name is compared with each computed path to decide whether to
    /// reopen.
    /// </summary>
    private 
    System.IO.FileStream
      m_fileStream; 
    
    private
    System.IO.StreamWriter
      m_streamWriter;

    private void Internal_WriteLine(LogItemLine queueItem)
    {
      DateTime
        timeStampLocal;
      string
        logFile;
      {
        var timeStampUtc = queueItem.TimeStampUtc;
        // The file date comes from the item's local time, so DateCurrent switches files at local
        // midnight.
        timeStampLocal = timeStampUtc.ToLocalTime();
        
        var
          filenamePrefix = String.Format("{0}.{1:yyyy-MM-dd}", m_entryAssemblyName, timeStampLocal);
        
        // For example "Name.yyyy-MM-dd.<pid>" keeps concurrent processes in separate files.
        if (m_rollingMode == RollingModeTypes.ProcessId)
        {
          filenamePrefix += '.' + Util.Processes.CurrentProcess.ProcessId.ToString();
        }

        // Replaces the prefix with the run start time, so the item's own timestamp no longer picks
        // the file.
        if (m_rollingMode == RollingModeTypes.DateTimeRun)
        {
          filenamePrefix = String.Format("{0}.{1:yyyy-MM-dd}.{1:HH-mm-ss}", m_entryAssemblyName, m_runTime);
        }

        var
          filename = filenamePrefix + '.' + c_fileExtension;
        logFile = Util.FileSystem.Path.Combine(LogPath, filename);

        // Rotation checks only the currently open file and runs before the write, so a file can
        // end past 5 MB by the last line written.
        if (m_rollingMode == RollingModeTypes.Size && m_fileStream != null && m_fileStream.Name == logFile && m_fileStream.Length >= c_maxLogSize)
        {
          // Releasing both objects lets the file be renamed, and the null fields force the reopen
          // block below to create a fresh file.
          m_streamWriter.Flush();
          m_streamWriter.Close();
          m_streamWriter.Dispose();
          m_streamWriter = null;

          m_fileStream.Close();
          m_fileStream.Dispose();
          m_fileStream = null;

          var
            searchPattern = String.Format("{0}.*.{1}", filenamePrefix, c_fileExtension);
          var
            files = System.IO.Directory.GetFiles(LogPath, searchPattern);
          // An archive "prefix.000003.log" reduces to "000003", parsed as 3, so the next version
          // is 4; with no archives it starts at 0. Leftover text that is not digits makes
          // int.Parse throw.
          var
            versions = files.Select(f => Util.FileSystem.Path.GetFileName(f).Replace(filenamePrefix, String.Empty).Replace(c_fileExtension, String.Empty).Replace(".", String.Empty)).ToArray();
          var
            version = versions.Count() != 0 ? versions.Max(i => int.Parse(i)) + 1 : 0;

          // If the chosen archive name is taken, the version is raised and retried until the
          // current file has been moved away.
          while (System.IO.File.Exists(logFile))
          {
            var newFilename = String.Format("{0}.{1:000000}.{2}", filenamePrefix, version, c_fileExtension);
            var newPath = Util.FileSystem.Path.Combine(LogPath, newFilename);

            // Safety in case File.Move fails
            if (!System.IO.File.Exists(newPath))
            {
              System.IO.File.Move(logFile, newPath);
            }
            
            // Keep going until archive log file for version is done
            ++version;
          }
        }
      }

      // Reopens when nothing is open or the path changed, such as a new day, a mode change or a
      // rotation.
      if (m_fileStream == null || m_fileStream.Name != logFile)
      {
        if (m_streamWriter != null)
        {
          m_streamWriter.Flush();
          m_streamWriter.Close();
          m_streamWriter.Dispose();
        }

        if (m_fileStream != null)
        {
          m_fileStream.Close();
          m_fileStream.Dispose();
        }

        // Matches every file of this assembly whatever the mode, archives included.
        var
          searchPattern = String.Format("{0}.*.{1}", m_entryAssemblyName, c_fileExtension);
        var
          allFilesByDate = System.IO.Directory.GetFiles(LogPath, searchPattern).OrderBy(f => System.IO.File.GetCreationTimeUtc(f)).ToArray();

        // With 23 matches, 3 oldest files go. It stops early if the oldest file is the target
        // itself, so the file about to be opened is never deleted; a newly created target can make
        // 21 files.
        while (allFilesByDate.Length > 0 && allFilesByDate.Length > c_maxLogCount)
        {
          var foundFile = allFilesByDate[0];
          if (foundFile == logFile)
          {
            break;
          }
          
          System.IO.File.Delete(foundFile);

          var length = allFilesByDate.Length - 1;
          Array.Copy(allFilesByDate, 1, allFilesByDate, 0, length);
          Array.Resize(ref allFilesByDate, length);
        }

        // Append creates a missing file, and FileShare.Read lets other readers open it meanwhile;
        // AutoFlush pushes each line to the stream at once.
        m_fileStream = new System.IO.FileStream(logFile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read);
        m_streamWriter = new System.IO.StreamWriter(m_fileStream);
        m_streamWriter.AutoFlush = true;
      }

      // Only the first letter of each enum name is kept, so Debug level with Warning type prints
      // "DW".
      var
        levelText = queueItem.LogLevel.ToString()[0];
      var
        typeText = queueItem.LogType.ToString()[0];

      // The 18-wide field exactly fits "MM-dd HH:mm:ss.fff", giving lines like "MM-dd HH:mm:ss.fff
      // DW text".
      var
        logStart = String.Format("{0,-18:MM-dd HH:mm:ss.fff} {1}{2} ", timeStampLocal, levelText, typeText);

      m_streamWriter.WriteLine("{0}{1}", logStart, queueItem.Text);
      // Counted only after the line was written without an exception.
      IncrementLinesWritten();
    }
    
    /// <summary>
    /// Change(Infinite) stops further callbacks before the timer is disposed; the writer is closed
    /// before the stream it wraps.
    /// </summary>
    public override void Dispose()
    {
      if (m_timerQueue != null)
      {
        m_timerQueue.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        m_timerQueue.Dispose();
      }

      if (m_streamWriter != null)
      {
        m_streamWriter.Flush();
        m_streamWriter.Close();
        m_streamWriter.Dispose();
      }

      if (m_fileStream != null)
      {
        m_fileStream.Close();
        m_fileStream.Dispose();
      }
    }
  }
}
