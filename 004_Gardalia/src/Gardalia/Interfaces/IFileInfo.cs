/*
 * Minimal file metadata: existence, size, last write time, full name and attributes.
 */
using System;
using System.IO;

namespace Gardalia.Interfaces
{
	public interface IFileInfo
	{
		bool Exists { get; }

		long Length { get; }

		DateTime LastWriteTime { get; }

		string FullName { get; }

		FileAttributes Attributes { get; }
	}
}
