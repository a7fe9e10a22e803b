using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface for the logging object.
    public interface ILogger : IDisposable
    {
        // Summary:
        //     Gets the path for the primary activity log.
        //
        // Value:
        //     The log path1.
        string LogPath1
        {
            // Each of the three log paths belongs to one of LogEvent, LogEvent2 and LogEvent3.
            get;
        }

        // Summary:
        //     Gets the path for the secondary activity log.
        //
        // Value:
        //     The log path2.
        string LogPath2
        {
            // Path written by LogEvent2.
            get;
        }

        // Summary:
        //     Gets the third path for the tertiary activity log.
        //
        // Value:
        //     The log path3.
        string LogPath3
        {
            // Path written by LogEvent3.
            get;
        }

        // Summary:
        //     Flushes all data to disk.
        void FlushAll();

        // Summary:
        //     Logs the primary event.
        //
        // Parameters:
        //   sender:
        //     The sender.
        //
        //   evt:
        //     The evt.
        void LogEvent(ILogName sender, string evt);

        // Summary:
        //     Logs the secondary event.
        //
        // Parameters:
        //   evt:
        //     The evt.
        void LogEvent2(string evt);

        // Summary:
        //     Logs a tertiary event.
        //
        // Parameters:
        //   evt:
        //     The evt.
        void LogEvent3(string evt);

        //
        // Summary:
        //     Logs user events.
        //
        // Parameters:
        //   evt:
        void LogEvent4(string evt);
    }
}
