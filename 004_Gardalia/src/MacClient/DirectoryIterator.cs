using System;
using System.Collections.Generic;
using System.IO;
using Gardalia.Objects;

namespace MacClient
{
	/// <summary>
	/// Lists a folder's entries matching the mask, through System.IO.
	/// </summary>
	public class DirectoryIterator : Gardalia.Objects.DirectoryIterator
	{
		public DirectoryIterator(string path, string mask)
			: base(path, mask)
		{
		}

		public override IEnumerator<DirectoryEntry> GetEnumerator()
		{
			string mask = string.IsNullOrEmpty(_mask) || _mask == "*.*" ? "*" : _mask;
			DirectoryInfo dir = new DirectoryInfo(_path);
			IEnumerable<FileSystemInfo> items = _directoriesOnly
				? (IEnumerable<FileSystemInfo>)dir.EnumerateDirectories(mask)
				: dir.EnumerateFileSystemInfos(mask);
			foreach (FileSystemInfo info in items)
				yield return new Entry(info);
		}

		private class Entry : DirectoryEntry
		{
			private readonly FileSystemInfo _info;

			public Entry(FileSystemInfo info)
			{
				_info = info;
			}

			public override FileAttributes Attributes
			{
				get
				{
					FileAttributes attributes = _info.Attributes;
					if (_info.Name.StartsWith("."))
						attributes |= FileAttributes.Hidden;
					return attributes;
				}
			}

			public override bool IsDirectory { get { return _info is DirectoryInfo; } }
			public override bool IsSystemFile { get { return (_info.Attributes & FileAttributes.System) != 0; } }
			public override string Name { get { return _info.Name; } }
			public override string FullName { get { return _info.FullName; } }
			public override long Length { get { FileInfo f = _info as FileInfo; return f != null ? f.Length : 0; } }
			public override DateTime LastWriteTime { get { return _info.LastWriteTime; } }
			public override DateTime CreationTime { get { return _info.CreationTime; } }
		}
	}
}
