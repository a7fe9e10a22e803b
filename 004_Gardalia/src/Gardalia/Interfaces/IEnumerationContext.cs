/*
 * Cursor over directory entries; properties describe the current item, MoveNext advances, and
 * Close ends the enumeration.
 */
using System;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	public interface IEnumerationContext
	{
		string FileName { get; }

		/// <summary>
		/// Attribute bits are held as an unsigned int.
		/// </summary>
		uint Attributes { get; }

		DateTime CreationTime { get; }

		DateTime LastAccessTime { get; }

		DateTime LastWriteTime { get; }

		long Length { get; }

		bool HasFiles { get; }

		bool ForceExists { get; }

		GardaliaFileData FileData { get; }

		bool MoveNext();

		void Close();
	}
}
