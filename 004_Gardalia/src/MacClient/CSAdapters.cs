/*
 * Supplies file-system adapters for interfaces from Gardalia.Interfaces. NullSnapshotManager meets
 * ISnapshotManager without any snapshot support and answers file queries from the live file
 * system. PathTools implements IUnicodePathTools by forwarding each call to the System.IO File,
 * Directory and Path classes, adds its own path-length limits, and exposes one shared instance
 * built by its static constructor. GetFileInfo returns a nested wrapper around FileInfo.
 */
using System;
using System.IO;
using Gardalia.Interfaces;
using Gardalia.Notifications;
using MessageQueueLib;
using Gardalia.Mac;
using MacClient.Platform;

namespace MacClient
{
    /// <summary>
    /// CreateSnapshot and TestConnection always return false, and CloseAll and DeleteSnapshot do
    /// nothing, so callers end up reading the live files.
    /// </summary>
    class NullSnapshotManager : ISnapshotManager
    {
        public event Action<string> OnLogEvent;

        public bool CreateOnFirstAccess { get; set; }

        public void CloseAll()
        {
        }

        public bool GetFileDetails(string path, out long size, out DateTime LastWriteTime)
        {
            FileInfo file = new FileInfo(path);
            // A missing file gives size 0 and LastWriteTime DateTime.MinValue, and the method
            // returns false; the time is FileInfo's local time, not UTC.
            size = file.Exists ? file.Length : 0;
            LastWriteTime = file.Exists ? file.LastWriteTime : DateTime.MinValue;
            return file.Exists;
        }

        public bool CreateSnapshot(string drive)
        {
            return false;
        }

        public void DeleteSnapshot(string drive, bool forceDelete)
        {
        }

        public Stream OpenFile(string path)
        {
            // FileMode.Open throws if the file is missing; FileShare.Read blocks other writers
            // while the stream is open, and the caller must dispose it.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public bool TestConnection()
        {
            return false;
        }
    }

    /// <summary>
    /// Every member except CheckPathLength, GetShortPath and GetFileInfo forwards directly to the
    /// matching System.IO call, so that call's exceptions reach the caller unchanged.
    /// </summary>
    class PathTools : IUnicodePathTools
    {
        private static readonly string _directorySeparatorString;
        private static readonly PathTools _instance;

        /// <summary>
        /// The single instance that the static constructor creates.
        /// </summary>
        public static PathTools Instance
        {
            get { return _instance; }
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public void MoveFile(string fromPath, string toPath)
        {
            File.Move(fromPath, toPath);
        }

        public void CopyFile(string fromPath, string toPath, bool overwrite)
        {
            File.Copy(fromPath, toPath, overwrite);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public void DeleteDirectory(string path)
        {
            Directory.Delete(path);
        }

        public string CombinePaths(string leftpath, string rightpath)
        {
            return Path.Combine(leftpath, rightpath);
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public string GetShortPath(string path)
        {
            // Returns the path unchanged; no shortened form is computed.
            return path;
        }

        public string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        public bool HasExtension(string path)
        {
            return Path.HasExtension(path);
        }

        public string GetExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return OpenFile(path, mode, access, share, FileOptions.None);
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options)
        {
            // Uses a 4096-byte buffer; the four-argument overload passes FileOptions.None.
            return new FileStream(path, mode, access, share, 4096, options);
        }

        public bool IsPathRooted(string path)
        {
            return Path.IsPathRooted(path);
        }

        public string GetPathRoot(string path)
        {
            return Path.GetPathRoot(path);
        }

        public DateTime GetLastWriteTimeUtc(string path)
        {
            return File.GetLastWriteTimeUtc(path);
        }

        public void SetLastWriteTimeUtc(string path, DateTime dateTime)
        {
            File.SetLastWriteTimeUtc(path, dateTime);
        }

        public void SetCreationTimeUtc(string path, DateTime dateTime)
        {
            File.SetCreationTimeUtc(path, dateTime);
        }

        public string[] GetFiles(string directory, string mask)
        {
            return Directory.GetFiles(directory, mask);
        }

        public bool CheckPathLength(string relativePath, bool isFolder)
        {
            // Both limits count UTF-16 characters, and filename is the last segment of
            // relativePath.
            string filename = Path.GetFileName(relativePath);
            // Files get limits 3 characters tighter than folders: a 253-character name passes as a
            // folder but fails as a file, and a 1022-character path passes only as a folder.
            if(isFolder)
                return relativePath.Length <= 1024 && filename.Length <= 255;
            else
                return relativePath.Length <= 1021 && filename.Length <= 252;
        }

        /// <summary>
        /// Path.DirectorySeparatorChar as a one-character string, computed once in the static
        /// constructor.
        /// </summary>
        public string DirectorySeparatorString
        {
            get { return _directorySeparatorString; }
        }

        public IFileInfo GetFileInfo(string path)
        {
            return new LDFileInfo(new FileInfo(path));
        }

        /// <summary>
        /// Forwards each property to the wrapped FileInfo; FileInfo.Length throws
        /// FileNotFoundException for a missing file, while Exists does not throw.
        /// </summary>
        class LDFileInfo : IFileInfo
        {
            private FileInfo _fileinfo;

            public LDFileInfo(FileInfo fileInfo)
            {
                _fileinfo = fileInfo;
            }
            
            public bool Exists
            {
                get { return _fileinfo.Exists; }
            }

            public long Length
            {
                get { return _fileinfo.Length; }
            }

            public DateTime LastWriteTime
            {
                get { return _fileinfo.LastWriteTime; }
            }

            public string FullName
            {
                get { return _fileinfo.FullName; }
            }

            public FileAttributes Attributes
            {
                get { return _fileinfo.Attributes; }
            }
        }

        /// <summary>
        /// Runs once before PathTools is first used, so Instance and DirectorySeparatorString are
        /// never null when read.
        /// </summary>
        static PathTools()
        {
            // The invariant culture keeps the conversion independent of the current culture.
            _directorySeparatorString = Path.DirectorySeparatorChar.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _instance = new PathTools();
        }

    }
}
