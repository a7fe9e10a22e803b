using System;
using System.IO;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface to define unicode respecting path preparation and manipulation
    //     tools.
    public interface IUnicodePathTools
    {
        /// <summary>
        /// Checks that a directory exists.
        /// </summary>
        bool DirectoryExists(string path);

        // Summary:
        //     Checks existence of and creates, if needed a directory.
        //
        // Parameters:
        //   path:
        void CreateDirectory(string path);

        //
        // Summary:
        //     checks existence of a file on disk
        //
        // Parameters:
        //   path:
        bool FileExists(string path);

        // Summary:
        //     Gets info about the file including last write date and size.
        //
        // Parameters:
        //   path:
        //     full path to file
        //
        // Returns:
        //     requested File info
        IFileInfo GetFileInfo(string path);

        // Summary:
        //     Moves a file from one place to an other, respecting unicode paths
        //
        // Parameters:
        //   fromPath:
        //
        //   toPath:
        void MoveFile(string fromPath, string toPath);

        // Summary:
        //     Copies the file.
        //
        // Parameters:
        //   fromPath:
        //     From path.
        //
        //   toPath:
        //     To path.
        //
        //   overwrite:
        //     if set to <c>true</c> [overwrite].
        void CopyFile(string fromPath, string toPath, bool overwrite);

        // Summary:
        //     Deletes the file.
        //
        // Parameters:
        //   path:
        //     Path.
        void DeleteFile(string path);

        /// <summary>
        /// Deletes the directory.
        /// </summary>
        void DeleteDirectory(string path);

        // Summary:
        //     combines two unicode paths
        //
        // Parameters:
        //   leftpath:
        //
        //   rightpath:
        //
        // Returns:
        //     a combined path
        string CombinePaths(string leftpath, string rightpath);

        // Summary:
        //     Gets the name of the directory.
        //
        // Parameters:
        //   path:
        //     The path.
        //
        // Returns:
        //     System.String.
        string GetDirectoryName(string path);

        // Summary:
        //     Gets the name of the file, excluding the path.
        //
        // Parameters:
        //   path:
        //
        // Returns:
        //     System.String.
        string GetFileName(string path);

        /// <summary>
        /// Returns the short form of the path.
        /// </summary>
        string GetShortPath(string path);

        // Summary:
        //     Gets the name of the file without an extension.
        //
        // Parameters:
        //   path:
        //
        // Returns:
        //     System.String.
        string GetFileNameWithoutExtension(string path);

        // Summary:
        //     Determines whether the specified path has extension.
        //
        // Parameters:
        //   path:
        //
        // Returns:
        //     <c>true</c> if the specified path has extension; otherwise, <c>false</c>.
        bool HasExtension(string path);

        // Summary:
        //     Gets the file extension.
        //
        // Parameters:
        //   path:
        //
        // Returns:
        //     System.String.
        string GetExtension(string path);

        // Summary:
        //     Opens a stream to the specified file, taking into account unicode status.
        //
        // Parameters:
        //   path:
        //
        //   mode:
        //
        //   access:
        //
        //   share:
        //
        // Returns:
        //     Stream.
        Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share);
        /// <summary>
        /// options adds FileOptions to the open.
        /// </summary>
        Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options);

        //
        // Summary:
        //     Determines if the specified path is Rooted.
        //
        // Parameters:
        //   path:
        bool IsPathRooted(string path);

        /// <summary>
        /// Returns the root part of the path.
        /// </summary>
        string GetPathRoot(string path);

        /// <summary>
        /// Time is in UTC.
        /// </summary>
        DateTime GetLastWriteTimeUtc(string path);

        //
        // Summary:
        //     Sets the last write time.
        //
        // Parameters:
        //   path:
        //     The path.
        //
        //   dateTime:
        //     The date time.
        void SetLastWriteTimeUtc(string path, DateTime dateTime);

        /// <summary>
        /// Sets the creation time in UTC.
        /// </summary>
        void SetCreationTimeUtc(string path, DateTime dateTime);

        // Summary:
        //     Gets a list of filenames in a directory subject to a mask
        //
        // Parameters:
        //   directory:
        //
        //   mask:
        //
        // Returns:
        string[] GetFiles(string directory, string mask);

        /// <summary>
        /// Separator for the current platform.
        /// </summary>
        string DirectorySeparatorString { get; }

        /// <summary>
        /// isFolder is passed because the length rule may differ for folders.
        /// </summary>
        bool CheckPathLength(string relativePath, bool isFolder);
    }
}
