using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelleFen.SystemInformation;
using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;
using PlatformID = BelleFen.SystemInformation.PlatformID;

namespace BelleFen.Util.FileSystem
{
	/// <summary>
	/// Path helpers.
	/// </summary>
	public static class Path
	{
		public static string Combine( params string[] paths )
		{
			return System.IO.Path.Combine( paths );
		}

		public static string GetDirectoryName( string path )
		{
			return System.IO.Path.GetDirectoryName( path );
		}

		/// <summary>
		/// The name after the last '/' or '\\', so Windows paths (UNC too) split on every platform.
		/// </summary>
		public static string GetFileName( string path )
		{
			return path == null ? null : path.Substring( path.LastIndexOfAny( new[] { '/', '\\' } ) + 1 );
		}

		public static string GetFileNameWithoutExtension( string path )
		{
			return System.IO.Path.GetFileNameWithoutExtension( GetFileName( path ) );
		}

		/// <summary>
		/// A new unique file name in the temporary folder, with the given extension (".sh" or
		/// "sh"); when create is set the file is made, empty.
		/// </summary>
		public static string GetTempFilename( string extension, bool create )
		{
			extension = string.IsNullOrEmpty( extension ) ? string.Empty : "." + extension.TrimStart( '.' );
			var path = Combine( System.IO.Path.GetTempPath(), Guid.NewGuid().ToString( "N" ) + extension );
			if ( create ) {
				File.Create( path ).Dispose();
			}
			return path;
		}
	}

	/// <summary>
	/// Folder helpers.
	/// </summary>
	public static class Utilities
	{
		public static void CreateIfNotExists( string path )
		{
			if ( !Directory.Exists( path ) ) {
				Directory.CreateDirectory( path );
			}
		}

		/// <summary>
		/// Lets every user read, write and enter the folder (Unix modes; Windows folders keep
		/// their inherited rights). A folder that doesn't exist is left alone.
		/// </summary>
		public static void AllowEveryoneToPaths( string path )
		{
			if ( OperatingSystem.PlatformID == PlatformID.WinNT || !Directory.Exists( path ) ) {
				return;
			}
			try {
				File.SetUnixFileMode( path, File.GetUnixFileMode( path )
					| UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
					| UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
					| UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute );
			}
			catch ( UnauthorizedAccessException ) {
				/* Not the owner: the folder keeps the rights it has. */
			}
		}
	}

	/// <summary>
	/// File search over several patterns.
	/// </summary>
	public static class Search
	{
		/// <summary>
		/// Files matching any of the ';'-separated patterns, each once, sorted by full path;
		/// reparse points (links) are not followed into.
		/// </summary>
		public static List<FileInfo> FindFiles( string path, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories )
		{
			return FindFiles( new DirectoryInfo( path ), searchPattern, searchOption );
		}

		public static List<FileInfo> FindFiles( DirectoryInfo directoryInfo, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories )
		{
			var foundFiles = new List<FileInfo>();
			foreach ( var pattern in searchPattern.Split( new[] { ';' }, StringSplitOptions.RemoveEmptyEntries ) ) {
				foundFiles.AddRange( directoryInfo.GetFiles( pattern, SearchOption.TopDirectoryOnly ) );
			}
			if ( searchOption == SearchOption.AllDirectories && !directoryInfo.Attributes.HasFlag( FileAttributes.ReparsePoint ) ) {
				foreach ( var directory in directoryInfo.GetDirectories() ) {
					foundFiles.AddRange( FindFiles( directory, searchPattern, searchOption ) );
				}
			}
			return foundFiles.GroupBy( f => f.FullName ).Select( g => g.First() ).OrderBy( f => f.FullName, StringComparer.Ordinal ).ToList();
		}
	}
}
