/*
 * Pairs a file id with team folder permissions, packed as the id string followed by a 16-bit
 * permission value. Equality and hashing treat the file id case-insensitively, and Equals also
 * accepts a bare string id.
 */
using Gardalia.Interfaces;
using System;
using System.Diagnostics;
using System.IO;

namespace Gardalia.Objects
{
	[Serializable]
	public class TeamFolderMapping : ITransmittable, IComparable<TeamFolderMapping>, IComparable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] TeamFolderPermissions _permission;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] string _fileId;

		public TeamFolderMapping()
		{
		}

		public TeamFolderMapping(byte[] data)
		{
			this.Unpack(data);
		}

		public TeamFolderPermissions Permission
		{
			get { return this._permission; }
			set { this._permission = value; }
		}

		public string FileId
		{
			get { return this._fileId; }
			set { this._fileId = value; }
		}

		public byte[] Pack()
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sr = new BinaryWriter(ms))
				{
					sr.Write(this.FileId);
					sr.Write((short)this.Permission);
				}

				return ms.ToArray();
			}
		}


		public void Unpack(byte[] data)
		{
			using(MemoryStream ms = new MemoryStream(data))
			{
				using(BinaryReader sr = new BinaryReader(ms))
				{
					this.FileId = sr.ReadString();
					this.Permission = (TeamFolderPermissions)(sr.ReadInt16());
				}
			}
		}

		public override bool Equals(object obj)
		{
			// Both string and mapping arguments use ordinal, case-insensitive matching, so "ABC"
			// equals a mapping whose id is "abc"; any other type is unequal.
			if(obj is string)
				return ((string)obj).Equals(this.FileId, StringComparison.OrdinalIgnoreCase);
			else if(obj is TeamFolderMapping)
				return ((TeamFolderMapping)obj).FileId.Equals(this.FileId, StringComparison.OrdinalIgnoreCase);
			else
				return false;
		}


		/// <summary>
		/// This hash ignores case as Equals does, so ids differing only in case hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return (StringComparer.OrdinalIgnoreCase.GetHashCode(this.FileId));
		}


		/// <summary>
		/// Ordering uses String.CompareTo, the current culture's case-aware comparison, rather than
		/// the ordinal ignore-case rule used by Equals.
		/// </summary>
		public int CompareTo(TeamFolderMapping other)
		{
			return(this.FileId.CompareTo(other.FileId));
		}

		public int CompareTo(object obj)
		{
			// A string argument is compared directly against FileId; any other type gives -1,
			// placing this instance first.
			if(obj is string)
				return(this.FileId.CompareTo(obj as string));
			else if(obj is TeamFolderMapping)
				return(CompareTo(obj as TeamFolderMapping));
			else
				return(-1);
		}
	}
}
