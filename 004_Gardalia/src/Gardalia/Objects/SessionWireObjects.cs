using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public delegate void TransmitUpdateDelegate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate);

	public enum BackupExclusionType : short
	{
		Regex,
		Contains,
		EndsWith,
		StartsWith
	}

	public class IntWrapper : ITransmittable
	{
		private int _value;

		public IntWrapper(int val)
		{
			_value = val;
		}

		public IntWrapper(byte[] data)
		{
			Unpack(data);
		}

		public int Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public byte[] Pack()
		{
			return BitConverter.GetBytes(_value);
		}

		public void Unpack(byte[] data)
		{
			_value = BitConverter.ToInt32(data, 0);
		}
	}

	/// <summary>
	/// The hash of one block of a file, as the server lists them for a partial upload.
	/// </summary>
	public class FileHashItem : ITransmittable
	{
		public long Offset { get; set; }
		public long Size { get; set; }
		public byte[] Hash { get; set; }

		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(ms))
				{
					bw.Write(Offset);
					bw.Write(Size);
					byte[] hash = Hash ?? new byte[0];
					bw.Write(hash.Length);
					bw.Write(hash);
				}
				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (BinaryReader br = new BinaryReader(new MemoryStream(data)))
			{
				Offset = br.ReadInt64();
				Size = br.ReadInt64();
				Hash = br.ReadBytes(br.ReadInt32());
			}
		}
	}

	/// <summary>
	/// What a peer or the server says about data to download.
	/// </summary>
	public class DownloadDetails : ITransmittable
	{
		public DownloadDetails()
		{
		}

		public DownloadDetails(byte[] data)
		{
			Unpack(data);
		}

		public long DataId { get; set; }
		public string FileId { get; set; }
		public string Hash { get; set; }
		public long Size { get; set; }
		public long CurrentSize { get; set; }
		public ulong Checksum { get; set; }
		public ulong FinalChecksum { get; set; }

		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(ms))
				{
					bw.Write(DataId);
					bw.Write(FileId ?? string.Empty);
					bw.Write(Hash ?? string.Empty);
					bw.Write(Size);
					bw.Write(CurrentSize);
					bw.Write(Checksum);
					bw.Write(FinalChecksum);
				}
				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (BinaryReader br = new BinaryReader(new MemoryStream(data)))
			{
				DataId = br.ReadInt64();
				FileId = br.ReadString();
				Hash = br.ReadString();
				Size = br.ReadInt64();
				CurrentSize = br.ReadInt64();
				Checksum = br.ReadUInt64();
				FinalChecksum = br.ReadUInt64();
			}
		}
	}

	/// <summary>
	/// One row of the metadata as the integrity check walks it.
	/// </summary>
	public class IntegrityData
	{
		public IntegrityData(string id, string parentId, string name, bool deleted, FileType type, byte[] rowVersion)
		{
			ID = id;
			ParentId = parentId;
			Name = name;
			Deleted = deleted;
			Type = type;
			RowVersion = rowVersion;
		}

		public string ID { get; set; }
		public string ParentId { get; set; }
		public string Name { get; set; }
		public bool Deleted { get; set; }
		public FileType Type { get; set; }
		public byte[] RowVersion { get; set; }
	}

	/// <summary>
	/// A repair the integrity check made.
	/// </summary>
	public class IntegrityFix
	{
		public string Id { get; set; }
		public string Description { get; set; }
	}
}
