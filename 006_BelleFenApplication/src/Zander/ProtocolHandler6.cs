#region Using Directives

using System;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Runtime.Serialization;

using BelleFen.Util;
using BelleFen.Util.Cryptography;
using BelleFen.Util.Extensions;
using BelleFen.Util.Compression;
using BelleFen.Util.Compression.LZ4;
using BelleFen.Util.Compression.LZMA;
using BelleFen.Util.Compression.Snappy;

#endregion

namespace BelleFen.Application.Zander
{
	/// <summary>
	/// Implementation Of : Version 6 Protocol
	/// </summary>
	public partial class ProtocolHandler6 : ProtocolHandlerBase
	{

		#region enum Compression

		/// <summary>
		/// Data Compression Method
		/// </summary>
		private enum Compression : byte
		{
			None = 0,
			GZip = 1,
			LZ4 = 2,
			LZMA = 3,
			Snappy = 4,
		}

		#endregion enum Compression

		#region interface IPacketContent

		/// <summary>
		/// Packet Content
		/// </summary>
		private interface IPacketContent : ISerializable
		{

			/// <summary>
			/// Packet Identifier
			/// </summary>
			short Identifier
			{
				get;
			}

		}

		#endregion // interface IPacketContent

		#region class PacketEncryption

		/// <summary>
		/// Encryption
		/// </summary>
		[Serializable]
		private abstract class PacketEncryption : IPacketContent
		{

			#region Constructor(s)

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketEncryption"/> class.
			/// </summary>
			protected PacketEncryption()
			{
				return;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketEncryption"/> class.
			/// </summary>
			/// <param name="info">Info</param>
			/// <param name="context">Context</param>
			protected PacketEncryption(SerializationInfo info, StreamingContext context)
			{
				Identifier = info.GetInt16("Identifier");
			}

			#endregion

			#region Field(s)

			/// <summary>
			/// Packet Identifier
			/// </summary>
			public short Identifier
			{
				get;
				private set;
			}

			#endregion

			#region IPacketContent implementation

			/// <summary>
			/// Provides serialization information
			/// </summary>
			/// <param name="info">The information with which to retrieve additional data</param>
			/// <param name="context">The streaming context</param>
			public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("Identifier", Identifier);
			}

			#endregion
		}

		#endregion // class PacketEncryption

		#region class PacketPublicKey

		/// <summary>
		/// Public Key
		/// </summary>
		[Serializable]
		private class PacketPublicKey : PacketEncryption
		{

			#region Constructor(s)

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketPublicKey"/> class.
			/// </summary>
			/// <param name="publicKey">Public key</param>
			public PacketPublicKey(Byte[] publicKey)
			{
				PublicKey = publicKey;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketPublicKey"/> class.
			/// </summary>
			/// <param name="info">Info</param>
			/// <param name="context">Context</param>
			public PacketPublicKey(SerializationInfo info, StreamingContext context) :
				base(info, context)
			{
				PublicKey = (Byte[])info.GetValue("PublicKey", typeof(Byte[]));
			}

			#endregion

			#region Field(s)

			/// <summary>
			/// Public Key
			/// </summary>
			public Byte[] PublicKey
			{
				get;
				private set;
			}

			#endregion

			#region PacketEncryption implementation

			/// <summary>
			/// Provides serialization information
			/// </summary>
			/// <param name="info">The information with which to retrieve additional data</param>
			/// <param name="context">The streaming context</param>
			public override void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				base.GetObjectData(info, context);
				info.AddValue("PublicKey", PublicKey, typeof(Byte[]));
			}

			#endregion

		}

		#endregion // class PacketPublicKey

		#region class PacketSessionKey

		/// <summary>
		/// Session Key
		/// </summary>
		[Serializable]
		private class PacketSessionKey : PacketEncryption
		{

			#region Constructor(s)

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketSessionKey"/> class.
			/// </summary>
			/// <param name="sessionKey">Session key</param>
			/// <param name="iv">IV</param>
			public PacketSessionKey(Byte[] sessionKey, Byte[] iv)
			{
				SessionKey = sessionKey;
				IV = iv;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketSessionKey"/> class.
			/// </summary>
			/// <param name="info">Info</param>
			/// <param name="context">Context</param>
			public PacketSessionKey(SerializationInfo info, StreamingContext context) :
				base(info, context)
			{
				SessionKey = (Byte[])info.GetValue("SessionKey", typeof(Byte[]));
				IV = (Byte[])info.GetValue("IV", typeof(Byte[]));
			}

			#endregion

			#region Field(s)

			/// <summary>
			/// Session Key
			/// </summary>
			public Byte[] SessionKey
			{
				get;
				private set;
			}

			/// <summary>
			/// IV
			/// </summary>
			public Byte[] IV
			{
				get;
				private set;
			}

			#endregion

			#region PacketEncryption implementation

			/// <summary>
			/// Provides serialization information
			/// </summary>
			/// <param name="info">The information with which to retrieve additional data</param>
			/// <param name="context">The streaming context</param>
			public override void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				base.GetObjectData(info, context);
				info.AddValue("SessionKey", SessionKey, typeof(Byte[]));
				info.AddValue("IV", IV, typeof(Byte[]));
			}

			#endregion

		}

		#endregion // class PacketSessionKey

		#region class PacketCompressionCheck

		/// <summary>
		/// Compression check
		/// </summary>
		[Serializable]
		private class PacketCompressionCheck : IPacketContent
		{
			private const Int32 c_testBytes = 256;

			#region Constructor(s)

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketCompressionCheck"/> class.
			/// </summary>
			/// <param name="preferredCompression">Preferred Compression</param>
			public PacketCompressionCheck(Compression preferredCompression)
			{
				PreferredCompression = preferredCompression;

				TestDataUncompressed = Generate.RandomSeedBytes(c_testBytes);
				TestLengthUncompressed = c_testBytes;
				try
				{
					switch (preferredCompression)
					{
						case Compression.None:
							TestDataCompressed = (Byte[])TestDataUncompressed.Clone();
							break;
						case Compression.GZip:
							TestDataCompressed = GZip.Compress(TestDataUncompressed, 0, TestLengthUncompressed);
							break;
						case Compression.LZ4:
							TestDataCompressed = LZ4Codec.Encode(TestDataUncompressed, 0, TestLengthUncompressed);
							break;
						case Compression.LZMA:
							TestDataCompressed = LZMACodec.Encode(TestDataUncompressed, 0, TestLengthUncompressed);
							break;
						case Compression.Snappy:
							TestDataCompressed = Snappy.Compress(TestDataUncompressed, 0, TestLengthUncompressed);
							break;
					}
				}
				catch
				{
					TestDataCompressed = (Byte[])TestDataUncompressed.Clone();
				}
				TestLengthCompressed = TestDataCompressed.Length;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketCompressionCheck"/> class.
			/// </summary>
			/// <param name="info">Info</param>
			/// <param name="context">Context</param>
			public PacketCompressionCheck(SerializationInfo info, StreamingContext context)
			{
				Identifier = info.GetInt16("Identifier");
				PreferredCompression = (Compression)info.GetValue("PreferredCompression", typeof(Compression));

				TestDataUncompressed = (Byte[])info.GetValue("TestDataUncompressed", typeof(Byte[]));
				TestLengthUncompressed = info.GetInt32("TestLengthUncompressed");

				TestDataCompressed = (Byte[])info.GetValue("TestDataCompressed", typeof(Byte[]));
				TestLengthCompressed = info.GetInt32("TestLengthCompressed");
			}

			#endregion

			#region Field(s)

			/// <summary>
			/// Packet Identifier
			/// </summary>
			public short Identifier
			{
				get;
				private set;
			}

			/// <summary>
			/// Preferred Compression
			/// </summary>
			public Compression PreferredCompression
			{
				get;
				private set;
			}

			/// <summary>
			/// Test Data - Uncompressed
			/// </summary>
			public Byte[] TestDataUncompressed
			{
				get;
				private set;
			}

			/// <summary>
			/// Test Data - Compressed
			/// </summary>
			public Byte[] TestDataCompressed
			{
				get;
				private set;
			}

			/// <summary>
			/// Test Data - Uncompressed - Length
			/// </summary>
			public Int32 TestLengthUncompressed
			{
				get;
				private set;
			}

			/// <summary>
			/// Test Data - Compressed - Length
			/// </summary>
			public Int32 TestLengthCompressed
			{
				get;
				private set;
			}

			#endregion

			#region IPacketContent implementation

			/// <summary>
			/// Provides serialization information
			/// </summary>
			/// <param name="info">The information with which to retrieve additional data</param>
			/// <param name="context">The streaming context</param>
			public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("Identifier", Identifier);
				info.AddValue("PreferredCompression", PreferredCompression);

				info.AddValue("TestDataUncompressed", TestDataUncompressed);
				info.AddValue("TestLengthUncompressed", TestLengthUncompressed);

				info.AddValue("TestDataCompressed", TestDataCompressed);
				info.AddValue("TestLengthCompressed", TestLengthCompressed);
			}

			#endregion

			/// <summary>
			/// Test Passed
			/// </summary>
			/// <returns>True - Passed, false - Otherwise.</returns>
			public Boolean TestPassed()
			{
				try
				{
					Byte[] uncompressed = null;
					switch (PreferredCompression)
					{
						case Compression.None:
							uncompressed = (Byte[])TestDataCompressed.Clone();
							break;
						case Compression.GZip:
							uncompressed = GZip.Decompress(TestDataCompressed, 0, TestLengthCompressed);
							break;
						case Compression.LZ4:
							uncompressed = LZ4Codec.Decode(TestDataCompressed, 0, TestLengthCompressed, TestLengthUncompressed);
							break;
						case Compression.LZMA:
							uncompressed = LZMACodec.Decode(TestDataCompressed, 0, TestLengthCompressed);
							break;
						case Compression.Snappy:
							uncompressed = Snappy.Decompress(TestDataCompressed, 0, TestLengthCompressed);
							break;
					}

					if (uncompressed == null)
					{
						return false;
					}

					if (uncompressed.Length != TestLengthUncompressed)
					{
						return false;
					}

					if (!uncompressed.SequenceEqual(TestDataUncompressed))
					{
						return false;
					}

					return true;
				}
				catch
				{
					return false;
				}
			}

		}

		#endregion // class PacketCompressionCheck

		#region class PacketCompression

		/// <summary>
		/// Compression
		/// </summary>
		[Serializable]
		private class PacketCompression : IPacketContent
		{

			#region Constructor(s)

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketCompression"/> class.
			/// </summary>
			/// <param name="compression">Compression</param>
			public PacketCompression(Compression compression)
			{
				Compression = compression;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketCompression"/> class.
			/// </summary>
			/// <param name="info">Info</param>
			/// <param name="context">Context</param>
			public PacketCompression(SerializationInfo info, StreamingContext context)
			{
				Identifier = info.GetInt16("Identifier");
				Compression = (Compression)info.GetValue("Compression", typeof(Compression));
			}

			#endregion

			#region Field(s)

			/// <summary>
			/// Packet Identifier
			/// </summary>
			public short Identifier
			{
				get;
				private set;
			}

			/// <summary>
			/// Compression
			/// </summary>
			public Compression Compression
			{
				get;
				private set;
			}

			#endregion

			#region PacketCompression implementation

			/// <summary>
			/// Provides serialization information
			/// </summary>
			/// <param name="info">The information with which to retrieve additional data</param>
			/// <param name="context">The streaming context</param>
			public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("Identifier", Identifier);
				info.AddValue("Compression", Compression);
			}

			#endregion
		}

		#endregion // class PacketCompression

		#region class PacketStandard

		/// <summary>
		/// Packet (Not Encrypted)
		/// </summary>
		[Serializable]
		private class PacketStandard : IPacketContent
		{

			#region m_serializationHelpers

			/// <summary>
			/// Serialization Helpers
			/// </summary>
			private static readonly List<Type> m_serializationHelpers;

			#endregion // m_serializationHelpers

			#region Constructor(s)

			/// <summary>
			/// Initializes the <see cref="PacketStandard"/> class.
			/// </summary>
			static PacketStandard()
			{
				m_serializationHelpers = new List<Type>();
				var assembly = Assembly.GetExecutingAssembly();
				var types = assembly.GetTypes();
				foreach (var type in types)
				{
					if ((type.Attributes & TypeAttributes.Abstract) != TypeAttributes.Abstract)
					{
						if (type.GetInterfaces().Any(i => i == typeof(ISerializationHelper)))
						{
							m_serializationHelpers.Add(type);
						}
					}
				}
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketStandard"/> class.
			/// </summary>
			/// <param name="packet">Packet</param>
			public PacketStandard(Packet packet)
			{
				Identifier = packet.Identifier;
				Success = packet.Success;
				Command = packet.Command;
				Parameters = packet.Parameters;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketStandard"/> class.
			/// </summary>
			/// <param name="info">Info</param>
			/// <param name="context">Context</param>
			public PacketStandard(SerializationInfo info, StreamingContext context)
			{
				Identifier = info.GetInt16("Identifier");
				Success = info.GetBoolean("Success");
				Command = info.GetString("Command");
				Parameters = new SortedList<String, Object>();
				lock (Parameters)
				{
					foreach (var entry in info)
					{
						var name = entry.Name;
						switch (name)
						{
							case "Identifier":
							case "Success":
							case "Command":
								break;
							default:
								Parameters.Add(entry.Name, entry.Value);
								break;
						}
					}
				}
			}

			#endregion

			#region Field(s)

			/// <summary>
			/// Packet Identifier
			/// </summary>
			public short Identifier
			{
				get;
				private set;
			}

			/// <summary>
			/// Success
			/// </summary>
			public Boolean Success
			{
				get;
				private set;
			}

			/// <summary>
			/// Command
			/// </summary>
			public String Command
			{
				get;
				private set;
			}

			/// <summary>
			/// Parameters
			/// </summary>
			public SortedList<String, Object> Parameters
			{
				get;
				private set;
			}

			#endregion

			#region IPacketContent implementation

			/// <summary>
			/// Provides serialization information
			/// </summary>
			/// <param name="info">The information with which to retrieve additional data</param>
			/// <param name="context">The streaming context</param>
			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("Identifier", Identifier);
				info.AddValue("Success", Success);
				info.AddValue("Command", Command);

				lock (Parameters)
				{
					foreach (var kvp in Parameters)
					{
						var key = kvp.Key;
						var value = kvp.Value;

						if (value != null && !value.GetType().IsSerializable)
						{
							var serializationHelpers = m_serializationHelpers.FirstOrDefault(sh => sh.IsSubclassOf(value.GetType()));
							if (serializationHelpers != null)
							{
								value = Activator.CreateInstance(serializationHelpers, new Object[] { value });
							}
							else
							{
								throw new ArgumentException(string.Format("Parameter is not serializable: {0}", key));
							}
						}

						info.AddValue(key, value);
					}
				}
			}

			#endregion
		}

		#endregion // class PacketStandard

		#region class PacketException

		/// <summary>
		/// Packet (Exception)
		/// </summary>
		[Serializable]
		private class PacketException : IPacketContent
		{

			#region Constructor(s)

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketException"/> class.
			/// </summary>
			/// <param name="remoteException">Remote Exception</param>
			public PacketException(RemoteException remoteException)
			{
				Identifier = remoteException.Identifier;
				Command = remoteException.Command;
				Exception = remoteException.InnerException;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="PacketException"/> class.
			/// </summary>
			/// <param name="info">Info</param>
			/// <param name="context">Context</param>
			public PacketException(SerializationInfo info, StreamingContext context)
			{
				Identifier = info.GetInt16("Identifier");
				Command = info.GetString("Command");
				Exception = (System.Exception)info.GetValue("Exception", typeof(System.Exception));
			}

			#endregion

			#region Field(s)

			/// <summary>
			/// Packet Identifier
			/// </summary>
			public short Identifier
			{
				get;
				private set;
			}

			/// <summary>
			/// Command
			/// </summary>
			public String Command
			{
				get;
				private set;
			}

			/// <summary>
			/// Exception
			/// </summary>
			public System.Exception Exception
			{
				get;
				private set;
			}

			#endregion

			#region IPacketContent implementation

			/// <summary>
			/// Provides serialization information
			/// </summary>
			/// <param name="info">The information with which to retrieve additional data</param>
			/// <param name="context">The streaming context</param>
			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("Identifier", Identifier);
				info.AddValue("Command", Command);

				if (Exception.IsSerializableThorough())
				{
					info.AddValue("Exception", Exception);
				}
				else
				{
					info.AddValue("Exception", new SerializableException(Exception));
				}
			}

			#endregion
		}

		#endregion // class PacketException

		#region class SerializablePhysicalAddress

		/// <summary>
		/// Serializable Physical Address
		/// </summary>
		[Serializable]
		private class SerializablePhysicalAddress : PhysicalAddress, ISerializationHelper, ISerializable
		{

			#region Constructor(s)

			/// <summary>
			/// Initializes a new instance of the <see cref="SerializablePhysicalAddress"/> class.
			/// </summary>
			/// <param name="physicalAddress">Physical Address</param>
			public SerializablePhysicalAddress(PhysicalAddress physicalAddress) :
				base(physicalAddress.GetAddressBytes())
			{
				return;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="SerializablePhysicalAddress"/> class.
			/// </summary>
			/// <param name="info">Info</param>
			/// <param name="context">Context</param>
			public SerializablePhysicalAddress(SerializationInfo info, StreamingContext context) :
				base((Byte[])info.GetValue("AddressBytes", typeof(Byte[])))
			{
				return;
			}

			#endregion

			#region ISerializable implementation

			/// <summary>
			/// Provides serialization information
			/// </summary>
			/// <param name="info">The information with which to retrieve additional data</param>
			/// <param name="context">The streaming context</param>
			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("AddressBytes", GetAddressBytes(), typeof(Byte[]));
			}

			#endregion

		}

		#endregion // class SerializablePhysicalAddress

		#region class SerializableException

		/// <summary>
		/// Serializable Exception
		/// </summary>
		[Serializable]
		private class SerializableException : System.Exception, ISerializable
		{

			#region Member(s)
			private readonly string m_originalType;
			private readonly string m_message;
			private readonly string m_source;
			private readonly string m_targetSite;
			private readonly string m_stackTrace;
			private readonly System.Exception m_innerException;
			#endregion

			#region Constructor(s)
			/// <summary>
			/// Initializes a new instance of the <see cref="SerializableException"/> class.
			/// </summary>
			/// <param name="exception">Exception</param>
			public SerializableException(System.Exception exception)
			{
				this.m_originalType = exception.GetType().ToString();
				this.m_message = exception.Message;
				this.m_source = exception.Source;
				this.m_targetSite = (exception.TargetSite != null) ? exception.TargetSite.ToString() : null;
				this.m_stackTrace = exception.StackTrace;
				this.m_innerException = exception.InnerException;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="SerializableException"/> class.
			/// </summary>
			/// <param name="info">Info</param>
			/// <param name="context">Context</param>
			public SerializableException(SerializationInfo info, StreamingContext context)
			{
				this.m_originalType = info.GetString("OriginalType");
				this.m_message = info.GetString("Message");
				this.m_source = info.GetString("Source");
				this.m_targetSite = info.GetString("TargetSite");
				this.m_stackTrace = info.GetString("StackTrace");
				this.m_innerException = (System.Exception)info.GetValue("InnerException", typeof(System.Exception));
			}
			#endregion

			#region Field(s)
			/// <summary>
			/// Original Type
			/// </summary>
			public string OriginalType
			{
				get
				{
					return m_originalType;
				}
			}

			/// <summary>
			/// Message
			/// </summary>
			public override string Message
			{
				get
				{
					return m_message;
				}
			}

			/// <summary>
			/// Source
			/// </summary>
			public override string Source
			{
				get
				{
					return m_source;
				}
			}

			/// <summary>
			/// TargetSite
			/// </summary>
			public new string TargetSite
			{
				get
				{
					return m_targetSite;
				}
			}

			/// <summary>
			/// Stack Trace
			/// </summary>
			public override string StackTrace
			{
				get
				{
					return m_stackTrace;
				}
			}

			/// <summary>
			/// Inner Exception
			/// </summary>
			public new System.Exception InnerException
			{
				get
				{
					return m_innerException;
				}
			}
			#endregion

			#region Serializable Implementation(s)
			/// <summary>
			/// Provides serialization information
			/// </summary>
			/// <param name="info">The information with which to retrieve additional data</param>
			/// <param name="context">The streaming context</param>
			public new void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("OriginalType", m_originalType);
				info.AddValue("Message", m_message);
				info.AddValue("Source", m_source);
				info.AddValue("TargetSite", m_targetSite);
				info.AddValue("StackTrace", m_stackTrace);
				if (m_innerException == null || m_innerException.IsSerializableThorough())
				{
					info.AddValue("InnerException", m_innerException);
				}
				else
				{
					info.AddValue("InnerException", new SerializableException(m_innerException));
				}
			}
			#endregion
		}

		#endregion // class SerializableException

		#region Const Values

		/// <summary>
		/// Header Size
		/// </summary>
		private const Int32 c_headerSize = 25;

		/// <summary>
		/// Offset - Protocol Version
		/// </summary>
		private const Int32 c_offset_ProtocolVersion = 0;

		/// <summary>
		/// Offset - Packet Length - Uncompressed
		/// </summary>
		private const Int32 c_offset_Length_Packet_Uncompressed = 1;

		/// <summary>
		/// Offset - Packet Length - Compressed
		/// </summary>
		private const Int32 c_offset_Length_Packet_Compressed = 5;

		/// <summary>
		/// Offset - Packet Length - Encrypted
		/// </summary>
		private const Int32 c_offset_Length_Packet_Encrypted = 9;

		/// <summary>
		/// Offset - Payload Length - Uncompressed
		/// </summary>
		private const Int32 c_offset_Length_Payload_Uncompressed = 13;

		/// <summary>
		/// Offset - Payload Length - Compressed
		/// </summary>
		private const Int32 c_offset_Length_Payload_Compressed = 17;

		/// <summary>
		/// Offset - Payload Length - Encrypted
		/// </summary>
		private const Int32 c_offset_Length_Payload_Encrypted = 21;

		#endregion

		#region m_keyProvider

		/// <summary>
		/// Key Provider
		/// </summary>
		private RSACryptoServiceProvider m_keyProvider;

		#endregion // m_keyProvider

		#region m_encryptionProvider

		/// <summary>
		/// Encryption Provider
		/// </summary>
		private AesCryptoServiceProvider m_encryptionProvider;

		#endregion // m_encryptionProvider

		#region m_doEncryption

		/// <summary>
		/// Do Encryption?
		/// </summary>
		private Boolean m_doEncryption;

		#endregion // m_doEncryption

		#region m_compression

		/// <summary>
		/// Compression Method
		/// </summary>
		private Compression m_compression;

		#endregion // m_compression

		#region m_compressionPreferred

		/// <summary>
		/// Preferred Compression Method
		/// </summary>
		private Compression m_compressionPreferred = Compression.LZ4;

		#endregion // m_compressionPreferred

		#region ProtocolVersion

		/// <summary>
		/// Gets the protocol version handled by this instance
		/// </summary>
		public override int ProtocolVersion
		{
			get { return 6; }
		}

		#endregion // ProtocolVersion

		#region IsEncrypted

		/// <summary>
		/// Is Encrypted
		/// </summary>
		public override Boolean IsEncrypted
		{
			get { return m_doEncryption; }
		}

		#endregion // IsEncrypted

		#region CompressionEnabled

		/// <summary>
		/// Compression Enabled?
		/// </summary>
		public override Boolean CompressionEnabled
		{
			get
			{
				return (m_compression != Compression.None);
			}
			set
			{
			}
		}

		#endregion // CompressionEnabled

		#region CompressionCurrent

		/// <summary>
		/// Current Compression
		/// </summary>
		public String CompressionCurrent
		{
			get { return (m_compression).ToString(); }
		}

		#endregion // CompressionCurrent

		#region InitializeClient()
		/// <summary>
		/// Initializes an outgoing connection
		/// </summary>
		/// <param name="socket">Socket to be encrypted, if supported</param>
		/// <returns>
		/// True, if the initialization was a success, otherwise False
		/// </returns>
		public override Boolean InitializeClient(Socket socket)
		{
			Compression initialCompression = m_compression;

			while (m_compressionPreferred > Compression.None)
			{
				var packet = new PacketCompressionCheck(m_compressionPreferred);
				var response = SendReceivePacketContent<PacketCompressionCheck>(socket, packet);
				if ((response != null) && response.TestPassed() && packet.Identifier == response.Identifier)
				{
					initialCompression = response.PreferredCompression;
					break;
				}
				else
				{
					m_compressionPreferred--;
				}
			}

			var packetCompression = new PacketCompression(initialCompression);
			socket.Send(EncodePacket(packetCompression, null));
			m_compression = initialCompression;
			try
			{

				InitializeEncryptionProviders();

				// Create Public Key
				Byte[] publicKey = m_keyProvider.ExportCspBlob(false);

				// Send Public Key
				var publicKeyPacket = new PacketPublicKey(publicKey);
				var sessionKeyPacket = SendReceivePacketContent<PacketSessionKey>(socket, publicKeyPacket);
				if ((sessionKeyPacket != null) && (sessionKeyPacket.Identifier == publicKeyPacket.Identifier))
				{
					// Process Session Key
					m_encryptionProvider.Key = new RSAOAEPKeyExchangeDeformatter(m_keyProvider).DecryptKeyExchange(sessionKeyPacket.SessionKey);
					m_encryptionProvider.IV = sessionKeyPacket.IV;

					// Encryption Enabled
					m_doEncryption = true;
				}
			}
			catch (Exception e) // Failed to initialize encryption, will not use encryption.
			{
				BelleFen.Logging.Log.WriteException(null, BelleFen.Logging.LogLevels.Silent, 0, e);
			}
			return true;
		}
		#endregion

		#region InitializeServer()

		/// <summary>
		/// Accepts an incoming connection
		/// </summary>
		/// <param name="socket">Socket to be encrypted, if supported</param>
		/// <returns>
		/// True, if the accepts was a success, otherwise False
		/// </returns>
		public override Boolean InitializeServer(Socket socket)
		{
			InitializeEncryptionProviders();
			return true;
		}

		#endregion

		#region InitializeEncryptionProviders()

		/// <summary>
		/// Initialize Encryption Provider(s)
		/// </summary>
		private void InitializeEncryptionProviders()
		{
			// Create Encryption Provider(s)
			this.m_keyProvider = new RSACryptoServiceProvider();
			this.m_encryptionProvider = new AesCryptoServiceProvider();
			this.m_encryptionProvider.KeySize = 256;
		}

		#endregion // InitializeEncryptionProviders()

		#region Encoding

		/// <summary>
		/// Encodes a packet
		/// </summary>
		/// <param name="socket">Socket the packet is to be transmit via</param>
		/// <param name="packet">Packet</param>
		/// <returns>
		/// The encoded packet
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// Thrown if the connection has already been closed or disposed of
		/// </exception>
		public override Byte[] EncodePacket(Socket socket, Packet packet)
		{
			var packetStandard = new PacketStandard(packet);
			return EncodePacket(packetStandard, packet.Payload);
		}

		#endregion // Encoding

		#region Decoding
		/// <summary>
		/// Decodes a packet
		/// </summary>
		/// <param name="socket">Socket the packet is to be read from</param>
		/// <param name="buffer">Buffer to store data in (if needed)</param>
		/// <param name="length">Length of Buffer</param>
		/// <returns>
		/// The decoded packet, if a full packet has been received; null, otherwise
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// Thrown if the connection has already been closed or disposed of
		/// </exception>
		public override Packet DecodePacket(Socket socket, ref Byte[] buffer, ref Int32 length)
		{
			Byte[] payload = null;
			var packetContent = DecodePacket(ref buffer, ref length, ref payload);
			if (packetContent != null)
			{
				if (packetContent is PacketPublicKey)
				{
					var publicKeyPacket = (PacketPublicKey)packetContent;
					m_keyProvider.ImportCspBlob(publicKeyPacket.PublicKey);
					var sessionKey = new RSAOAEPKeyExchangeFormatter(m_keyProvider).CreateKeyExchange(m_encryptionProvider.Key, typeof(Aes));

					var sessionKeyPacket = new PacketSessionKey(sessionKey, m_encryptionProvider.IV);
					socket.Send(EncodePacket(sessionKeyPacket, null));
					m_doEncryption = true;
					return null;
				}
				else if (packetContent is PacketCompressionCheck)
				{
					var checkPacket = (PacketCompressionCheck)packetContent;
					var compression = m_compression;

					if (checkPacket.TestPassed() && checkPacket.PreferredCompression <= m_compressionPreferred)
					{
						compression = checkPacket.PreferredCompression;
					}

					var compressionCheckResponse = new PacketCompressionCheck(compression);
					socket.Send(EncodePacket(compressionCheckResponse, null));
					return null;
				}
				else if (packetContent is PacketCompression)
				{
					var compressionPacket = (PacketCompression)packetContent;
					m_compression = compressionPacket.Compression;
					return null;
				}
				else if (packetContent is PacketStandard)
				{
					var packetStandard = (PacketStandard)packetContent;
					return new Packet(packetStandard.Identifier, packetStandard.Success, packetStandard.Command,
						packetStandard.Parameters, payload);
				}
				else if (packetContent is PacketException)
				{
					var packetException = (PacketException)packetContent;
					throw packetException.Exception;
				}
				else
				{
					throw new ArgumentException("Invalid Packet Type!");
				}
			}
			return null;
		}
		#endregion

		#region EncodeException()

		/// <summary>
		/// Encodes an exception
		/// </summary>
		/// <param name="socket">Socket the exception is to be transmit via</param>
		/// <param name="remoteexception">Remote Exception</param>
		/// <returns>
		/// The encoded exception
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// Thrown if the connection has already been closed or disposed of
		/// </exception>
		public override Byte[] EncodeException(Socket socket, RemoteException remoteexception)
		{
			var exception = new PacketException(remoteexception);
			return EncodePacket(exception, null);
		}

		#endregion

		#region EncodePacket()

		/// <summary>
		/// Encode Packet
		/// </summary>
		/// <param name="packetContent">Packet Content</param>
		/// <param name="payload">Payload</param>
		/// <returns>Packet - Encoded</returns>
		private Byte[] EncodePacket(IPacketContent packetContent, Byte[] payload)
		{

			// Serialize Packet
			Byte[] serializedPacket = BelleFen.Util.Serialization.Binary.Serialize(packetContent);

			// Packet Length - Uncompressed
			Int32 length_Packet_Uncompressed = serializedPacket.Length;

			switch (m_compression)
			{
				case Compression.GZip:
					serializedPacket = GZip.Compress(serializedPacket, 0, length_Packet_Uncompressed);
					break;

				case Compression.LZ4:
					serializedPacket = LZ4Codec.Encode(serializedPacket, 0, length_Packet_Uncompressed);
					break;

				case Compression.LZMA:
					serializedPacket = LZMACodec.Encode(serializedPacket, 0, length_Packet_Uncompressed);
					break;

				case Compression.Snappy:
					serializedPacket = Snappy.Compress(serializedPacket, 0, length_Packet_Uncompressed);
					break;
			}

			// Packet Length - Compressed
			var length_Packet_Compressed = serializedPacket.Length;

			if (m_doEncryption)
			{
				serializedPacket = Encrypt(serializedPacket, 0, length_Packet_Compressed);
			}
			// Packet Length - Encrypted
			var length_Packet_Encrypted = serializedPacket.Length;

			// Process Payload
			payload = (payload == null) ? new Byte[0] : (Byte[])payload.Clone();

			// Payload Length - Uncompressed
			var length_Payload_Uncompressed = payload.Length;

			switch (m_compression)
			{
				case Compression.GZip:
					payload = GZip.Compress(payload, 0, length_Payload_Uncompressed);
					break;

				case Compression.LZ4:
					payload = LZ4Codec.Encode(payload, 0, length_Payload_Uncompressed);
					break;

				case Compression.LZMA:
					payload = LZMACodec.Encode(payload, 0, length_Payload_Uncompressed);
					break;

				case Compression.Snappy:
					payload = Snappy.Compress(payload, 0, length_Payload_Uncompressed);
					break;
			}

			// Payload Length - Compressed
			var length_Payload_Compressed = payload.Length;

			if (m_doEncryption)
			{
				payload = Encrypt(payload, 0, length_Payload_Compressed);
			}
			// Payload Length - Encrypted
			var length_Payload_Encrypted = payload.Length;

			var packetLength = c_headerSize + length_Packet_Encrypted + length_Payload_Encrypted;
			var encodedPacket = new Byte[packetLength];

			// Populate Header Data
			encodedPacket[c_offset_ProtocolVersion] = (Byte)ProtocolVersion;

			Array.Copy(BitConverter.GetBytes(length_Packet_Uncompressed), 0, encodedPacket, c_offset_Length_Packet_Uncompressed, sizeof(Int32));
			Array.Copy(BitConverter.GetBytes(length_Packet_Compressed), 0, encodedPacket, c_offset_Length_Packet_Compressed, sizeof(Int32));
			Array.Copy(BitConverter.GetBytes(length_Packet_Encrypted), 0, encodedPacket, c_offset_Length_Packet_Encrypted, sizeof(Int32));

			Array.Copy(BitConverter.GetBytes(length_Payload_Uncompressed), 0, encodedPacket, c_offset_Length_Payload_Uncompressed, sizeof(Int32));
			Array.Copy(BitConverter.GetBytes(length_Payload_Compressed), 0, encodedPacket, c_offset_Length_Payload_Compressed, sizeof(Int32));
			Array.Copy(BitConverter.GetBytes(length_Payload_Encrypted), 0, encodedPacket, c_offset_Length_Payload_Encrypted, sizeof(Int32));

			// Copy Packet
			var indexPacket = c_headerSize;
			Array.Copy(serializedPacket, 0, encodedPacket, indexPacket, length_Packet_Encrypted);

			// Copy Payload
			var indexPayload = c_headerSize + length_Packet_Encrypted;
			Array.Copy(payload, 0, encodedPacket, indexPayload, length_Payload_Encrypted);
			return encodedPacket;
		}

		#endregion // // EncodePacket()

		#region Encrypt()

		/// <summary>
		/// Encrypt
		/// </summary>
		/// <param name="bufferIn">Buffer (In)</param>
		/// <param name="indexIn">Index (In)</param>
		/// <param name="lengthIn">Length (In)</param>
		/// <returns>Byte[] - Encrypted</returns>
		private Byte[] Encrypt(Byte[] bufferIn, Int32 indexIn, Int32 lengthIn)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (CryptoStream cryptoStream = new CryptoStream(memoryStream, m_encryptionProvider.CreateEncryptor(), CryptoStreamMode.Write))
				{
					cryptoStream.Write(bufferIn, indexIn, lengthIn);
					cryptoStream.Close();
					return memoryStream.ToArray();
				}
			}
		}
		#endregion // Encrypt()

		#region DecodePacket()

		/// <summary>
		/// Decode Packet Content
		/// </summary>
		/// <param name="buffer">Buffer</param>
		/// <param name="length">Length</param>
		/// <param name="payload">Payload</param>
		/// <returns>Packet Content</returns>
		private IPacketContent DecodePacket(ref Byte[] buffer, ref Int32 length, ref Byte[] payload)
		{

			if (length < c_headerSize)
			{
				return null;
			}

			// Validate Protocol
			if (buffer[c_offset_ProtocolVersion] != ProtocolVersion)
			{
				throw new ArgumentException("Incorrect protocol version!");
			}

			// Obtain Packet Lengths
			var length_Packet_Uncompressed = BitConverter.ToInt32(buffer, c_offset_Length_Packet_Uncompressed);
			var length_Packet_Compressed = BitConverter.ToInt32(buffer, c_offset_Length_Packet_Compressed);
			var length_Packet_Encrypted = BitConverter.ToInt32(buffer, c_offset_Length_Packet_Encrypted);

			var length_Payload_Uncompressed = BitConverter.ToInt32(buffer, c_offset_Length_Payload_Uncompressed);
			var length_Payload_Compressed = BitConverter.ToInt32(buffer, c_offset_Length_Payload_Compressed);
			var length_Payload_Encrypted = BitConverter.ToInt32(buffer, c_offset_Length_Payload_Encrypted);

			var length_Message = c_headerSize + length_Packet_Encrypted + length_Payload_Encrypted;

			if (length_Message > length)
			{
				return null;
			}

			IPacketContent packetContent;
			try
			{
				// Packet - Deserialized
				Byte[] serializedPacket = null;
				if (m_doEncryption)
				{
					serializedPacket = Decrypt(buffer, c_headerSize, length_Packet_Encrypted);
				}
				else
				{
					Array.Resize(ref serializedPacket, length_Packet_Encrypted);
					Array.Copy(buffer, c_headerSize, serializedPacket, 0, length_Packet_Encrypted);
				}

				if (serializedPacket.Length != length_Packet_Compressed)
				{
					throw new Exception("Packet Length mismatch");
				}

				switch (m_compression)
				{
					case Compression.GZip:
						serializedPacket = GZip.Decompress(serializedPacket, 0, length_Packet_Compressed);
						break;

					case Compression.LZ4:
						serializedPacket = LZ4Codec.Decode(serializedPacket, 0, length_Packet_Compressed, length_Packet_Uncompressed);
						break;

					case Compression.LZMA:
						serializedPacket = LZMACodec.Decode(serializedPacket, 0, length_Packet_Compressed);
						break;

					case Compression.Snappy:
						serializedPacket = Snappy.Decompress(serializedPacket, 0, length_Packet_Compressed);
						break;
				}

				if (serializedPacket.Length != length_Packet_Uncompressed)
				{
					throw new Exception("Packet Length mismatch");
				}

				// Payload
				var indexPayload = c_headerSize + length_Packet_Encrypted;
				if (m_doEncryption)
				{
					payload = Decrypt(buffer, indexPayload, length_Payload_Encrypted);
				}
				else
				{
					Array.Resize(ref payload, length_Payload_Encrypted);
					Array.Copy(buffer, indexPayload, payload, 0, length_Payload_Encrypted);
				}

				if (payload.Length != length_Payload_Compressed)
				{
					throw new Exception("Payload Length mismatch");
				}

				switch (m_compression)
				{
					case Compression.GZip:
						payload = GZip.Decompress(payload, 0, length_Payload_Compressed);
						break;

					case Compression.LZ4:
						payload = LZ4Codec.Decode(payload, 0, length_Payload_Compressed, length_Payload_Uncompressed);
						break;

					case Compression.LZMA:
						payload = LZMACodec.Decode(payload, 0, length_Payload_Compressed);
						break;

					case Compression.Snappy:
						payload = Snappy.Decompress(payload, 0, length_Payload_Compressed);
						break;
				}

				if (payload.Length != length_Payload_Uncompressed)
				{
					throw new Exception("Payload Length mismatch");
				}

				packetContent = BelleFen.Util.Serialization.Binary.Deserialize<IPacketContent>(serializedPacket, 0, 0);
			}
			finally
			{
				// Shift Remainder of Buffer
				length = (length - length_Message);
				Array.Copy(buffer, length_Message, buffer, 0, length);
			}

			return packetContent;
		}

		#endregion // DecodePacket()

		#region Decrypt()

		/// <summary>
		/// Decrypt
		/// </summary>
		/// <param name="bufferIn">Buffer (In)</param>
		/// <param name="indexIn">Index (In)</param>
		/// <param name="lengthIn">Length (In)</param>
		/// <returns>Byte[] - Decrypted</returns>
		private Byte[] Decrypt(Byte[] bufferIn, Int32 indexIn, Int32 lengthIn)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (CryptoStream cryptoStream = new CryptoStream(memoryStream, m_encryptionProvider.CreateDecryptor(), CryptoStreamMode.Write))
				{
					cryptoStream.Write(bufferIn, indexIn, lengthIn);
					cryptoStream.Close();
					return memoryStream.ToArray();
				}
			}
		}

		#endregion // Decrypt()

		#region SendReceivePacketContent()

		/// <summary>
		/// Send / Receive Packet Content
		/// </summary>
		/// <typeparam name="T">Packet Type</typeparam>
		/// <param name="socket">Socket</param>
		/// <param name="packetContent">Packet Content</param>
		/// <returns>Packet Content</returns>
		private T SendReceivePacketContent<T>(Socket socket, IPacketContent packetContent) where T : IPacketContent
		{

			// Send Packet Content
			socket.Send(EncodePacket(packetContent, null));

			// Receive Response
			var response = default(T);

			Byte[] payload = null; // Payload should never occur here...
			var buffer = new Byte[0];
			var length = 0;
			while (response == null)
			{
				// Prepare Buffer
				Array.Resize(ref buffer, length + 32767);

				// Blocking call to receive the available bytes; stops when the connection is closed
				var received = socket.Receive(buffer, length, 32767, SocketFlags.None);
				if (received == 0)
				{
					break;
				}
				length += received;
				response = (T)DecodePacket(ref buffer, ref length, ref payload);
			}
			return response;
		}

		#endregion // SendReceivePacketContent()

	}

}
