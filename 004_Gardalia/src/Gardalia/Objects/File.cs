using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	/// <summary>
	/// A file or folder record as the server holds it (presync, downsync and detail replies).
	/// </summary>
	public class File : ITransmittable
	{
		public File()
		{
			Id = string.Empty;
			ParentId = string.Empty;
			Name = string.Empty;
			RootId = string.Empty;
			RowVersion = new byte[8];
		}

		public File(string id) : this()
		{
			Id = id;
		}

		public File(byte[] data) : this()
		{
			Unpack(data);
		}

		public string Id { get; set; }
		public string ParentId { get; set; }
		public string Name { get; set; }
		public FileType Type { get; set; }
		public bool Backup { get; set; }
		public long DataId { get; set; }
		public long Size { get; set; }
		public string Hash { get; set; }
		public byte[] RowVersion { get; set; }
		public DateTime DeletedDate { get; set; }
		public DateTime UpdateTime { get; set; }
		public DateTime CreationTime { get; set; }
		public bool Uploaded { get; set; }
		public long ShareId { get; set; }
		public ShareType ShareType { get; set; }
		public string RootId { get; set; }
		public bool Hidden { get; set; }
		public bool ReadOnly { get; set; }
		public long AddedBy { get; set; }
		public long UpdatedByClientId { get; set; }

		/// <summary>
		/// The server sends a record with an empty id for an item it does not hold.
		/// </summary>
		public bool Exists
		{
			get { return !string.IsNullOrEmpty(Id); }
		}

		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(ms))
				{
					bw.Write(Id ?? string.Empty);
					bw.Write(ParentId ?? string.Empty);
					bw.Write(Name ?? string.Empty);
					bw.Write((short)Type);
					bw.Write(Backup);
					bw.Write(DataId);
					bw.Write(Size);
					bw.Write(Hash ?? string.Empty);
					byte[] rv = RowVersion ?? new byte[8];
					bw.Write(rv.Length);
					bw.Write(rv);
					bw.Write(DeletedDate.Ticks);
					bw.Write(UpdateTime.Ticks);
					bw.Write(CreationTime.Ticks);
					bw.Write(Uploaded);
					bw.Write(ShareId);
					bw.Write((short)ShareType);
					bw.Write(RootId ?? string.Empty);
					bw.Write(Hidden);
					bw.Write(ReadOnly);
					bw.Write(AddedBy);
					bw.Write(UpdatedByClientId);
				}
				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (BinaryReader br = new BinaryReader(new MemoryStream(data)))
			{
				Id = br.ReadString();
				ParentId = br.ReadString();
				Name = br.ReadString();
				Type = (FileType)br.ReadInt16();
				Backup = br.ReadBoolean();
				DataId = br.ReadInt64();
				Size = br.ReadInt64();
				Hash = br.ReadString();
				if (Hash.Length == 0)
					Hash = null;
				RowVersion = br.ReadBytes(br.ReadInt32());
				DeletedDate = new DateTime(br.ReadInt64());
				UpdateTime = new DateTime(br.ReadInt64());
				CreationTime = new DateTime(br.ReadInt64());
				Uploaded = br.ReadBoolean();
				ShareId = br.ReadInt64();
				ShareType = (ShareType)br.ReadInt16();
				RootId = br.ReadString();
				Hidden = br.ReadBoolean();
				ReadOnly = br.ReadBoolean();
				AddedBy = br.ReadInt64();
				UpdatedByClientId = br.ReadInt64();
			}
		}
	}
}
