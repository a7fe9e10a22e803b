using System;
using System.IO;
using System.Net.Sockets;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    //
    // Summary:
    //     Interface for operations requiring system knowledge.
    public interface ISystemTools
    {
        /// <summary>
        /// Path tools that respect unicode paths.
        /// </summary>
        IUnicodePathTools UnicodePathTools { get; }

        // Summary:
        //     Notifies the system that a file has been added to the filesystem
        void NotifyFileAdded(string path, bool isFolder, bool NotifyCbFs);

        // Summary:
        //     Notifies the system that a file has been removed from the filesystem
        void NotifyFileRemoved(string path, bool isFolder, bool NotifyCbFs);

        // Summary:
        //     Notifies the system that a file has been moved/renamed in the filesystem
        void NotifyFileMoved(string oldpath, string newpath, bool isfolder, bool NotifyCbFs);

        // Summary:
        //     Notifies the system that a file has been changed in the filesystem
        void NotifyFileChanged(string path, bool isfolder, bool NotifyCbFs);

        /// <summary>
        /// mask filters the names returned.
        /// </summary>
        DirectoryIterator GetDirectoryIterator(string path, string mask);

        //
        // Summary:
        //     Gets the idle time ticks.
        int GetIdleTimeTicks();

        // Summary:
        //     Sets the nosigpipe variable on the passed socket.
        //
        // Parameters:
        //   socket:
        //     The socket.
        void SetNoSigPipe(Socket socket);

        // Summary:
        //     Sets the thread name.
        //
        // Parameters:
        //   p:
        void SetThreadName(string p);

        // Summary:
        //     Navigates to the url given, ideally in the default browser
        //
        // Parameters:
        //   url:
        void OpenUrl(string url);

        // Summary:
        //     Opens the passed folder in the default window system explorer.
        //
        // Parameters:
        //   restorePath:
        void OpenFolder(string restorePath);

        // Summary:
        //     Opens the given file using the default handler
        //
        // Parameters:
        //   restorePath:
        void OpenFile(string restorePath);

        // Summary:
        //     Writes an entry to the error log.
        //
        // Parameters:
        //   Error:
        void WriteErrorEntry(string Error);

        // Summary:
        //     Generates a temporary path to store icons into the specified cachefolder.
        //
        // Parameters:
        //   CacheFolder:
        //
        //   p:
        //
        // Returns:
        //     System.String.
        string PathForIcon(string CacheFolder, string p);

        // Summary:
        //     Establishes an encrypted communications link on the existing socket connection
        //     using the given certificate
        //
        // Parameters:
        //   socket:
        //
        //   certificateName:
        Stream GetSslConnection(Socket socket, string certificateName);
        /// <summary>
        /// Returns a watcher for changes under the path.
        /// </summary>
        IFileSystemWatcher GetFileSystemWatcher(string path);
    }
}
