using System;
using System.Collections.Generic;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public enum TeamFolderPermissions : short
	{
		None = 0,
		ReadOnly = 1,
		ReadWrite = 2
	}

	/// <summary>
	/// Base of the small wire records below: each writes and reads its fields in one order.
	/// </summary>
	public abstract class WireRecord : ITransmittable
	{
		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(ms))
					Write(bw);
				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (BinaryReader br = new BinaryReader(new MemoryStream(data)))
				Read(br);
		}

		protected abstract void Write(BinaryWriter bw);

		protected abstract void Read(BinaryReader br);
	}

	/// <summary>
	/// How many computers and NAS devices the account has registered.
	/// </summary>
	public class DeviceCount : WireRecord
	{
		public DeviceCount() { }
		public DeviceCount(byte[] data) { Unpack(data); }

		public int ClientCount { get; set; }
		public int NasCount { get; set; }

		protected override void Write(BinaryWriter bw) { bw.Write(ClientCount); bw.Write(NasCount); }
		protected override void Read(BinaryReader br) { ClientCount = br.ReadInt32(); NasCount = br.ReadInt32(); }
	}

	/// <summary>
	/// Another account linked to this one.
	/// </summary>
	public class LinkedAccount : WireRecord
	{
		public LinkedAccount() { }
		public LinkedAccount(byte[] data) { Unpack(data); }

		public long Id { get; set; }
		public string Username { get; set; }
		public string SubDomain { get; set; }

		protected override void Write(BinaryWriter bw) { bw.Write(Id); bw.Write(Username ?? string.Empty); bw.Write(SubDomain ?? string.Empty); }
		protected override void Read(BinaryReader br) { Id = br.ReadInt64(); Username = br.ReadString(); SubDomain = br.ReadString(); }
	}

	/// <summary>
	/// Header of a share reply: how many shares follow and which files failed.
	/// </summary>
	public class CreateShareResponse : WireRecord
	{
		public CreateShareResponse() { }
		public CreateShareResponse(byte[] data) { Unpack(data); }

		public int ShareCount { get; set; }
		public int FailedFiles { get; set; }

		protected override void Write(BinaryWriter bw) { bw.Write(ShareCount); bw.Write(FailedFiles); }
		protected override void Read(BinaryReader br) { ShareCount = br.ReadInt32(); FailedFiles = br.ReadInt32(); }
	}

	/// <summary>
	/// The account's storage use.
	/// </summary>
	public class AccountUsage : WireRecord
	{
		public AccountUsage() { }
		public AccountUsage(byte[] data) { Unpack(data); }

		public long BackupBytes { get; set; }
		public long BriefcaseBytes { get; set; }
		public long QuotaBytes { get; set; }

		protected override void Write(BinaryWriter bw) { bw.Write(BackupBytes); bw.Write(BriefcaseBytes); bw.Write(QuotaBytes); }
		protected override void Read(BinaryReader br) { BackupBytes = br.ReadInt64(); BriefcaseBytes = br.ReadInt64(); QuotaBytes = br.ReadInt64(); }
	}

	public class FileComment : WireRecord
	{
		public FileComment() { }
		public FileComment(byte[] data) { Unpack(data); }

		public int Id { get; set; }
		public string FileId { get; set; }
		public string Comment { get; set; }
		public DateTime CommentDate { get; set; }
		public long CommentorId { get; set; }
		public string CommentorName { get; set; }

		protected override void Write(BinaryWriter bw)
		{
			bw.Write(Id); bw.Write(FileId ?? string.Empty); bw.Write(Comment ?? string.Empty);
			bw.Write(CommentDate.ToBinary()); bw.Write(CommentorId); bw.Write(CommentorName ?? string.Empty);
		}

		protected override void Read(BinaryReader br)
		{
			Id = br.ReadInt32(); FileId = br.ReadString(); Comment = br.ReadString();
			CommentDate = DateTime.FromBinary(br.ReadInt64()); CommentorId = br.ReadInt64(); CommentorName = br.ReadString();
		}
	}

	/// <summary>
	/// A path on the server, as sent back for an item.
	/// </summary>
	public class FilePath : WireRecord
	{
		public FilePath() { }
		public FilePath(byte[] data) { Unpack(data); }

		public string Path { get; set; }

		protected override void Write(BinaryWriter bw) { bw.Write(Path ?? string.Empty); }
		protected override void Read(BinaryReader br) { Path = br.ReadString(); }
	}

	public class BusinessShareDetails
	{
		public ShareDetails Share { get; set; }
		public List<Account> Accounts { get; set; }
	}
}

namespace Gardalia.Notification
{
	using System.IO;
	using Gardalia.Objects;

	/// <summary>
	/// Asks the server to give a file the data of another it duplicates.
	/// </summary>
	public class DuplicateFile : WireRecord
	{
		public DuplicateFile(string id, string parentId, string name, string originalId)
		{
			Id = id; ParentId = parentId; Name = name; OriginalId = originalId;
		}

		public DuplicateFile(byte[] data) { Unpack(data); }

		public string Id { get; set; }
		public string ParentId { get; set; }
		public string Name { get; set; }
		public string OriginalId { get; set; }

		protected override void Write(BinaryWriter bw) { bw.Write(Id ?? ""); bw.Write(ParentId ?? ""); bw.Write(Name ?? ""); bw.Write(OriginalId ?? ""); }
		protected override void Read(BinaryReader br) { Id = br.ReadString(); ParentId = br.ReadString(); Name = br.ReadString(); OriginalId = br.ReadString(); }
	}
}
