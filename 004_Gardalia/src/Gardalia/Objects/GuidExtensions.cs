using System;
using System.IO;

namespace Gardalia.Objects
{
	/// <summary>
	/// Ids kept as raw GUID bytes travel as their 32-digit string.
	/// </summary>
	public static class GuidExtensions
	{
		public static string ToGuidString(this byte[] raw)
		{
			return new Guid(raw).ToString("N");
		}

		public static void WriteGuid(this BinaryWriter writer, byte[] raw)
		{
			writer.Write(raw.ToGuidString());
		}
	}
}
