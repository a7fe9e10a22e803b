using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Synchronisation.DataTransfer
{
	/// <summary>
	/// Tells the server an upload of data has ended: whether all of it arrived and whether the
	/// client's copy is still the one that was sent.
	/// </summary>
	public class DataFinalizer : ITransmittable
	{
		public DataFinalizer(long dataId, bool complete, bool upToDate, string fileId, bool backup)
		{
			DataId = dataId;
			Complete = complete;
			UpToDate = upToDate;
			FileId = fileId;
			Backup = backup;
		}

		public DataFinalizer(byte[] data)
		{
			Unpack(data);
		}

		public long DataId { get; private set; }
		public bool Complete { get; private set; }
		public bool UpToDate { get; private set; }
		public string FileId { get; private set; }
		public bool Backup { get; private set; }

		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(ms))
				{
					bw.Write(DataId);
					bw.Write(Complete);
					bw.Write(UpToDate);
					bw.Write(FileId ?? string.Empty);
					bw.Write(Backup);
				}
				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (BinaryReader br = new BinaryReader(new MemoryStream(data)))
			{
				DataId = br.ReadInt64();
				Complete = br.ReadBoolean();
				UpToDate = br.ReadBoolean();
				FileId = br.ReadString();
				Backup = br.ReadBoolean();
			}
		}
	}
}
