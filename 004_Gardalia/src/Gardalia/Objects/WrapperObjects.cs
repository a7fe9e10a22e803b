/*
 * Defines the binary wire forms of the objects the program sends. Each ITransmittable class turns
 * its fields into a byte array with Pack and rebuilds them with Unpack, and most also have a
 * byte[] constructor that does the same rebuild. Most use BinaryWriter and BinaryReader over a
 * MemoryStream, so strings carry a length prefix and integers are little-endian. Unpack must
 * therefore read fields in exactly the order Pack wrote them. Message is the envelope: it holds a
 * code plus a list of already-packed payloads, which a receiver can rebuild with the byte[]
 * constructors here. Some readers accept shorter payloads by reading their trailing fields only
 * when bytes remain.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using Gardalia.Exceptions;
using ICSharpCode.SharpZipLib.GZip;
using Gardalia.Interfaces;
using System.Collections;
using File = System.IO.File;
using InvalidDataException = Gardalia.Exceptions.InvalidDataException;

namespace Gardalia.Objects
{
    /// <summary>
    /// Carries a message text together with the raw contents of three log files, and ships the
    /// three files as a single gzip stream.
    /// </summary>
    public class Log : ITransmittable
    {
        private string _message;
        /// <summary>
        /// Raw file bytes. After the file constructor each array is empty rather than null, whether
        /// the file was missing or reading it failed.
        /// </summary>
        private byte[] _log1;
        private byte[] _log2;
        private byte[] _log3;

        /// <summary>
        /// Takes the three paths in order and reads each file on its own, so one unreadable file
        /// leaves only its own array empty.
        /// </summary>
        public Log(string message, string logfilepath1, string logfilepath2, string logfilepath3)
        {
            _message = message;

            try
            {
                // FileShare.ReadWrite lets the file be opened even while another writer still
                // holds it open, which a live log file usually does.
                if (System.IO.File.Exists(logfilepath1))
                    using (FileStream fs = new FileStream(logfilepath1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The buffer is sized to the file length at the moment the file is opened,
                        // and one Read call is issued into it.
                        _log1 = new byte[fs.Length];
                        fs.Read(_log1, 0, _log1.Length);
                    }
                else
                    _log1 = new byte[0];
            }
            catch
            {
                // Any exception while opening or reading, such as a denied permission, falls back
                // to an empty array instead of failing the whole constructor.
                _log1 = new byte[0];
            }
            try
            {
                if (System.IO.File.Exists(logfilepath2))
                    using (FileStream fs = new FileStream(logfilepath2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        _log2 = new byte[fs.Length];
                        fs.Read(_log2, 0, _log2.Length);
                    }
                else
                    _log2 = new byte[0];
            }
            catch
            {
                _log2 = new byte[0];
            }
            try
            {
                if (System.IO.File.Exists(logfilepath3))
                    using (FileStream fs = new FileStream(logfilepath3, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        _log3 = new byte[fs.Length];
                        fs.Read(_log3, 0, _log3.Length);
                    }
                else
                    _log3 = new byte[0];
            }
            catch
            {
                _log3 = new byte[0];
            }
        }

        /// <summary>
        /// Rebuilds the message and the three logs from bytes produced by Pack.
        /// </summary>
        public Log(byte[] data)
        {
            Unpack(data);
        }

        public string Message { get { return _message; } }
        /// <summary>
        /// The log text is decoded as UTF-8 on every access, and an empty array yields an empty
        /// string.
        /// </summary>
        public string Log1 { get { return Encoding.UTF8.GetString(_log1); } }
        public string Log2 { get { return Encoding.UTF8.GetString(_log2); } }
        public string Log3 { get { return Encoding.UTF8.GetString(_log3); } }


        #region ITransmittable Members


        /// <summary>
        /// Layout: the message as a length-prefixed string, then three Int32 byte counts in log
        /// order, then one gzip stream holding the three logs back to back. The counts are what let
        /// Unpack cut the single decompressed stream back into three parts. Example: logs of 10, 0
        /// and 5 bytes give the counts 10, 0 and 5 and a gzip stream of 15 uncompressed bytes.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    byte[] compressedlogs = new byte[0];
                    using (MemoryStream pms = new MemoryStream())
                    {
                        // The gzip stream is disposed before pms.ToArray runs because disposal
                        // writes the final compressed block and trailer. Until then the bytes in
                        // pms are not a complete gzip stream.
                        using (GZipOutputStream gzipStream = new GZipOutputStream(pms))
                        {
                            gzipStream.Write(_log1, 0, _log1.Length);
                            gzipStream.Write(_log2, 0, _log2.Length);
                            gzipStream.Write(_log3, 0, _log3.Length);
                        }
                        compressedlogs = pms.ToArray();
                    }

                    // BinaryWriter gives the string a length prefix, so ReadString in Unpack knows
                    // where the message ends and the counts begin.
                    bw.Write(_message);

                    bw.Write(_log1.Length);
                    bw.Write(_log2.Length);
                    bw.Write(_log3.Length);

                    // Written as raw bytes with no length prefix, so the gzip data runs to the end
                    // of the packet and nothing can follow it.
                    bw.Write(compressedlogs);

                }
                // MemoryStream.ToArray still returns the data after the writer has closed the
                // stream.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads the message and counts in Pack's order, then decompresses everything that remains
        /// in the buffer.
        /// </summary>
        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    _message = br.ReadString();
                    // The counts were written as Int32. A negative value therefore means corrupt
                    // or foreign data, which the next check rejects.
                    long size1 = br.ReadInt32();
                    long size2 = br.ReadInt32();
                    long size3 = br.ReadInt32();

                    if (size1 < 0 || size2 < 0 || size3 < 0)
                        throw new InvalidDataException();

                    // The gzip reader starts at the current position of ms, right after the three
                    // counts, which is where Pack put the compressed bytes.
                    using (GZipInputStream decompress = new GZipInputStream(ms))
                    {
                        // Keeps disposal of the gzip reader from closing ms, which the outer using
                        // statements own.
                        decompress.IsStreamOwner = false;
                        // All three calls share one decompressor and must run in this order. Each
                        // one consumes its own count, which leaves the stream positioned at the
                        // start of the next log.
                        _log1 = ReadDecompressed(decompress, (int)size1);
                        _log2 = ReadDecompressed(decompress, (int)size2);
                        _log3 = ReadDecompressed(decompress, (int)size3);
                    }
                }
            }
        }

        /// <summary>
        /// Reads up to size bytes from source in chunks of at most 4096 and returns what it got. If
        /// the stream ends early, the array is shorter than size, and a size of 0 or less gives an
        /// empty array. Example: a size of 10000 takes reads of 4096, 4096 and 1808 when the stream
        /// delivers full chunks.
        /// </summary>
        private static byte[] ReadDecompressed(Stream source, int size)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[4096];
                int remaining = size;
                while (remaining > 0)
                {
                    // Math.Min keeps the last read from taking bytes that belong to the next log.
                    int read = source.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    // A zero read means the source has ended, so the loop stops instead of
                    // repeating forever.
                    if (read <= 0)
                        break;
                    buffer.Write(chunk, 0, read);
                    remaining -= read;
                }
                return buffer.ToArray();
            }
        }

        #endregion

    }



    /*--------------------------------------------------*/

    public class LoginDetails : ITransmittable
    {
        /// <summary>
        /// The client id used by the two-argument constructor when the caller has none.
        /// </summary>
        public const string DEFAULT_CLIENTID = "00000000000000000000000000000000";


        private string _username;
        private string _password;
        /// <summary>
        /// Holds either long.MaxValue, set by the constructors, or a value built by PackVersion.
        /// UnpackVersion shows how it is read back.
        /// </summary>
        private long _version;
        private string _clientuniqueid;
        /// <summary>
        /// Starts as an empty string so Pack can write it even if NetVersion is never set, since
        /// BinaryWriter.Write rejects a null string.
        /// </summary>
        private string _netversion = "";
        /// <summary>
        /// The client type kept when a packet leaves out the type field.
        /// </summary>
        private ClientType _type = ClientType.WindowsDesktop;

        public LoginDetails(string username, string password)
            : this(username, password, DEFAULT_CLIENTID)
        { }

        /// <summary>
        /// The version starts at long.MaxValue until SetVersion replaces it.
        /// </summary>
        public LoginDetails(string username, string password, string clientuniqueid)
        {
            _username = username;
            _password = password;
            _version = long.MaxValue;
            _clientuniqueid = clientuniqueid;
        }

        public LoginDetails(byte[] data)
        {
            Unpack(data);
        }

        public string Username { get { return _username; } }
        public string Password { get { return _password; } }
        public string ClientUniqueId { get { return _clientuniqueid; } }
        public long Version { get { return _version; } }

        public ClientType Type { get { return _type; } set { _type = value; } }
        public string NetVersion { get { return _netversion; } set { _netversion = value; } }

        /// <summary>
        /// Stores the four parts using the layout of PackVersion, which gives each part 16 bits.
        /// </summary>
        public void SetVersion(short major, short minor, short build, short revision)
        {
            _version = PackVersion(major, minor, build, revision);
        }


        /// <summary>
        /// Places each part in its own 16-bit slot, with major in the highest slot. Example:
        /// PackVersion(1, 2, 3, 4) = 0x0001000200030004.
        /// </summary>
        public static long PackVersion(short major, short minor, short build, short revision)
        {
            long num;
            num = revision;
            num |= ((long)build) << 16;
            num |= ((long)minor) << 32;
            num |= ((long)major) << 48;
            return num;
        }

        public void UnpackVersion(out short major, out short minor, out short build, out short revision)
        {
            UnpackVersion(_version, out major, out minor, out build, out revision);
        }

        public static void UnpackVersion(long version, out short major, out short minor, out short build, out short revision)
        {
            // Chooses a layout by size. Values above int.MaxValue are read as the four 16-bit
            // fields of PackVersion, and smaller values as four 8-bit fields in the low 32 bits.
            if (version > int.MaxValue)
            {
                // Casting to short keeps only the low 16 bits of each shifted value, which
                // isolates one field.
                major = (short)(version >> 48);
                minor = (short)(version >> 32);
                build = (short)(version >> 16);
                revision = (short)version;
            }
            else
            {
                // Example of the 8-bit layout: 0x01020304 gives revision 0x04, build 0x03, minor
                // 0x02 and major 0x01. The extra & 0xFFFF masks do not change the result.
                revision = (short)((version & 0xFFFF) & 0xFF);
                build = (short)((version & 0xFFFF) >> 8);
                minor = (short)((version >> 16) & 0xFF);
                major = (short)((version >> 16) >> 8);
            }
        }


        #region ITransmittable Members


        /// <summary>
        /// Order: username, password, the version as Int64, the client id, the .NET version string,
        /// and finally the client type as Int16. Because the last two fields come last, Unpack can
        /// also read a payload that stops after the client id.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(_username);
                    bw.Write(_password);
                    bw.Write(_version);
                    bw.Write(_clientuniqueid);
                    bw.Write(_netversion);
                    bw.Write((short)_type);
                }
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {

                    _username = br.ReadString();
                    _password = br.ReadString();
                    _version = br.ReadInt64();
                    _clientuniqueid = br.ReadString();

                    // For payloads that end after the client id, reading only while bytes remain
                    // keeps the field defaults, an empty string and WindowsDesktop.
                    if (ms.Position < ms.Length)
                    {
                        _netversion = br.ReadString();
                    }

                    if (ms.Position < ms.Length)
                    {
                        // The Int16 is cast to ClientType without a range check, so an unknown
                        // number becomes an unnamed enum value.
                        _type = (ClientType)br.ReadInt16();
                    }
                }
            }
        }

        #endregion
    }


    /*----------------------------------------------------------------------*/

    [Serializable]
    public class LongWrapper : ITransmittable
    {
        private long _value;
        public LongWrapper()
        {
        }

        public LongWrapper(long val)
        {
            _value = val;
        }

        public LongWrapper(byte[] data)
        {
            Unpack(data);
        }

        public long Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }


        #region ITransmittable Members

        /// <summary>
        /// Packs to exactly eight bytes, little-endian, as BinaryWriter writes an Int64.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(_value);
                }

                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    // Reads only the first eight bytes and ignores anything after them. Fewer than
                    // eight bytes makes ReadInt64 throw EndOfStreamException.
                    _value = br.ReadInt64();
                }
            }
        }

        #endregion
    }


    /*--------------------------------------------------------------------*/

    public class Message : ITransmittable
    {
        private const int COMPRESS_THRESHOLD = 200;

        private MessageCode _messageCode;
        /// <summary>
        /// Holds one entry per payload, and each entry is an already-packed byte array.
        /// </summary>
        private byte[][] _objectData;

        /// <summary>
        /// Set only by Unpack, from the length header, so messages built by the other constructors
        /// report 0.
        /// </summary>
        private int _messageLength = 0;

        /// <summary>
        /// Packs each object right away, so later changes to those objects do not show up in this
        /// message. A null array gives a message with no payloads, while a null element throws when
        /// its Pack is called.
        /// </summary>
        public Message(MessageCode code, params ITransmittable[] data)
        {
            _messageCode = code;

            if (data == null)
            {
                _objectData = new byte[0][];
            }
            else
            {
                _objectData = new byte[data.Length][];
                for (int i = 0; i < data.Length; i++)
                {
                    _objectData[i] = data[i].Pack();
                }
            }
        }

        /// <summary>
        /// Copies the outer array so the caller can reuse it. The inner byte arrays are shared, not
        /// copied.
        /// </summary>
        public Message(MessageCode code, byte[][] data)
        {
            _messageCode = code;

            if (data == null)
            {
                _objectData = new byte[0][];
            }
            else
            {
                _objectData = new byte[data.Length][];
                for (int i = 0; i < data.Length; i++)
                {
                    _objectData[i] = data[i];
                }
            }

        }

        public Message(MessageCode code)
        {
            _messageCode = code;
            _objectData = new byte[0][];
        }

        /// <summary>
        /// Parses a packed message and throws if the buffer is shorter than the length in its
        /// header or if the counts are malformed.
        /// </summary>
        public Message(byte[] data, AdditionalFeatures feats)
        {
            Unpack(data, feats);
        }

        public Message(byte[] data)
            : this(data, new AdditionalFeatures())
        { }

        public int MessageLength
        {
            get
            {
                return _messageLength;
            }
        }

        public MessageCode Code
        {
            get
            {
                return _messageCode;
            }
        }

        public byte[][] Data
        {
            get
            {
                // Returns the internal array itself, so changes made by a caller also change what
                // Pack sends.
                return _objectData;
            }
        }

        #region ITransmittable Members

        public byte[] Pack()
        {
            return Pack(new AdditionalFeatures());
        }

        /// <summary>
        /// Layout: Int32 total length (counting these four bytes), Int32 code, Int32 payload count,
        /// then for each payload an Int32 length followed by its bytes. Example: one 3-byte payload
        /// gives 4 + 4 + 4 + 4 + 3 = 19, so the packet starts with 19.
        /// </summary>
        public byte[] Pack(AdditionalFeatures feats)
        {
            byte[] ret = new byte[0];
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {

                    // This is a placeholder, because the real total is known only after every
                    // payload has been written.
                    bw.Write(0); //space for the length...
                    bw.Write((int)_messageCode);

                    // The payload count lets Unpack size its array before reading any payload.
                    bw.Write(_objectData.Length);

                    foreach (byte[] b in _objectData)
                    {
                        bw.Write(b.Length);
                        bw.Write(b, 0, b.Length);
                    }

                    // Going back to offset 0 overwrites the placeholder with the final stream
                    // length. The write stays inside existing bytes, so ms.Length does not change.
                    bw.Seek(0, SeekOrigin.Begin);
                    bw.Write((int)ms.Length);

                    ret = ms.ToArray();

                }
            }
            return ret;
        }

        public void Unpack(byte[] data)
        {
            Unpack(data, new AdditionalFeatures());
        }
        /// <summary>
        /// Checks every count against the bytes left before allocating. A bad header therefore
        /// raises an exception instead of causing a huge allocation.
        /// </summary>
        public void Unpack(byte[] data, AdditionalFeatures feat)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    _messageLength = br.ReadInt32();

                    // Separates a buffer that is too short for its own header length
                    // (IncompleteDataException) from malformed content (InvalidDataException).
                    if (_messageLength > data.Length)
                        throw new IncompleteDataException();

                    // The code is cast without checking that it names a defined MessageCode.
                    _messageCode = (MessageCode)br.ReadInt32();

                    int objectCount = 0;
                    objectCount = br.ReadInt32();

                    if (objectCount < 0)
                        throw new InvalidDataException();

                    // Each payload needs at least its four-byte length prefix, so the count cannot
                    // exceed the remaining bytes divided by four. Example: 10 bytes left allow at
                    // most 2 payloads.
                    if (objectCount > (ms.Length - ms.Position) / sizeof(int))
                        throw new EndOfStreamException();

                    _objectData = new byte[objectCount][];

                    for (int i = 0; i < objectCount; i++)
                    {
                        int byteCount = br.ReadInt32();

                        if (byteCount < 0)
                            throw new InvalidDataException();

                        // Rejects a length that would run past the end of the buffer before
                        // allocating for it.
                        if (byteCount > ms.Length - ms.Position)
                            throw new IncompleteDataException();

                        byte[] dataBuffer = new byte[byteCount];

                        int actual = br.Read(dataBuffer, 0, byteCount);

                        // The read must return every requested byte, and anything less is treated
                        // as incomplete data.
                        if (actual != byteCount)
                            throw new IncompleteDataException();

                        _objectData[i] = dataBuffer;
                    }

                }
            }
        }

        #endregion

        /// <summary>
        /// Data holds byte arrays, so for a non-empty message the type shown is that of the first
        /// payload array, not of the object it was packed from.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Code: {0} DataLength: {1} DataType: {2}",
                this.Code,
                this.Data.Length,
                this.Data.Length > 0 ? this.Data[0].GetType().ToString() : "null");
        }
    }

    /*---------------------------------------------------------*/

    public class NativePath : ITransmittable
    {
        /// <summary>
        /// Paths are separated by '*' on the wire, so a path that contains '*' comes back as two
        /// entries.
        /// </summary>
        private string[] _paths;

        /// <summary>
        /// Decodes the same way as Unpack: UTF-16LE text with trailing NUL characters removed, then
        /// split on '*'. Empty data yields a single empty path.
        /// </summary>
        public NativePath(byte[] data)
        {
            string concatenated = Encoding.Unicode.GetString(data, 0, data.Length).TrimEnd('\0');
            _paths = concatenated.Split('*');
        }

        public NativePath(string[] paths)
        {
            _paths = paths;
        }

        /// <summary>
        /// Leaves Paths null until Unpack is called.
        /// </summary>
        public NativePath()
        { }

        public string[] Paths
        {
            get
            {
                return _paths;
            }
        }

        #region ITransmittable Members

        /// <summary>
        /// Example: {"a", "b"} becomes "a*b" plus a NUL, encoded as UTF-16LE in 8 bytes. An empty
        /// array packs to just the two-byte NUL, which unpacks to one empty string rather than to
        /// no paths.
        /// </summary>
        public byte[] Pack()
        {
            string concatenated = string.Join("*", _paths);
            byte[] ret = Encoding.Unicode.GetBytes(concatenated + '\0');
            return ret;
        }

        public void Unpack(byte[] data) 
        {
            string concatenated = Encoding.Unicode.GetString(data, 0, data.Length).TrimEnd('\0');
            _paths = concatenated.Split('*');
        }

        #endregion
    }

    /*----------------------------------------------------------------------*/

    public class PartialUploadDetails : ITransmittable
    {
        private UploadDetails _basedata;
        private UploadDetails _partialdata;
        private UploadDetails _newdata;

        public PartialUploadDetails(byte[] data)
        {
            Unpack(data);
        }

        /// <summary>
        /// Stores references only. Pack later packs these three objects in whatever state they have
        /// at that time.
        /// </summary>
        public PartialUploadDetails(UploadDetails BaseData, UploadDetails PartialData, UploadDetails NewData)
        {
            _basedata = BaseData;
            _partialdata = PartialData;
            _newdata = NewData;
        }

        public UploadDetails BaseData { get { return _basedata; } set { _basedata = value; } }
        public UploadDetails PartialData { get { return _partialdata; } set { _partialdata = value; } }
        public UploadDetails NewData { get { return _newdata; } set { _newdata = value; } }



        #region ITransmittable Members

        /// <summary>
        /// Each UploadDetails is packed first so that its length can be written before its bytes.
        /// The result is three blocks of Int32 length plus bytes, in the order base, partial, new.
        /// All three objects must be non-null.
        /// </summary>
        public byte[] Pack()
        {
            byte[] basedatapack = _basedata.Pack();
            byte[] partialdatapack = _partialdata.Pack();
            byte[] newdatapack = _newdata.Pack();

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(basedatapack.Length);
                    bw.Write(basedatapack);

                    bw.Write(partialdatapack.Length);
                    bw.Write(partialdatapack);

                    bw.Write(newdatapack.Length);
                    bw.Write(newdatapack);
                }
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    int datalength = 0;

                    datalength = br.ReadInt32();
                    // The length is clamped to the bytes remaining, so a truncated buffer hands
                    // UploadDetails a shorter array instead of failing here. A negative length
                    // makes ReadBytes throw.
                    _basedata = new UploadDetails(br.ReadBytes((int)Math.Min(datalength, ms.Length - ms.Position)));

                    datalength = br.ReadInt32();
                    _partialdata = new UploadDetails(br.ReadBytes((int)Math.Min(datalength, ms.Length - ms.Position)));

                    datalength = br.ReadInt32();
                    _newdata = new UploadDetails(br.ReadBytes((int)Math.Min(datalength, ms.Length - ms.Position)));
                }
            }
        }

        #endregion


        public override string ToString()
        {
            return string.Format("TODO: PartialUploadDetails. {0}", "TODO");
        }
    }


    /*------------------------------------------------------------------*/
    public class PeerInfo : ITransmittable
    {
        public string ClientIdent;
        /// <summary>
        /// Not part of the packed form, so it stays null after Unpack.
        /// </summary>
        public IPAddress IPAddress;
        public string Label;
        /// <summary>
        /// Empty by default. Unpack keeps this value when the payload ends after Label.
        /// </summary>
        public string Username = "";

        public PeerInfo(string ClientIdent, string Label, string Username)
        {
            this.ClientIdent = ClientIdent;
            this.Label = Label;
            this.Username = Username;
        }


        public PeerInfo(byte[] data)
        {
            Unpack(data);
        }


        /// <summary>
        /// Two peers are equal when their ClientIdent values match ignoring case under the current
        /// culture and their IPAddress values are equal; two null addresses count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            PeerInfo info = obj as PeerInfo;

            if (info == null)
                return false;

            bool result = string.Compare(info.ClientIdent, this.ClientIdent, true) == 0 &&
                object.Equals(info.IPAddress, IPAddress);

            return result;
        }

        /// <summary>
        /// Uses only ClientIdent, with the same current-culture, case-insensitive rule as Equals,
        /// so equal peers get equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            int result = StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.ClientIdent);
            return result;
        }

        #region ITransmittable Members

        /// <summary>
        /// Writes ClientIdent, Label and Username as length-prefixed strings. IPAddress is not
        /// sent.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(this.ClientIdent);
                    bw.Write(this.Label);
                    bw.Write(this.Username);
                }
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    this.ClientIdent = br.ReadString();
                    this.Label = br.ReadString();

                    // A payload that stops after Label leaves Username at its default empty
                    // string.
                    if (ms.Position < ms.Length)
                    {
                        this.Username = br.ReadString();
                    }
                }
            }
        }

        #endregion
    }


    /*--------------------------------------------------------------*/

    public class Plugin : ITransmittable
    {
        private int _id;
        private long _developerid;
        private string _name;
        private string _runurl;
        /// <summary>
        /// Sent as one comma-joined string, so an extension containing a comma splits into two on
        /// the receiving side.
        /// </summary>
        private string[] _exts;
        private PluginVerb _verb;
        private string _description;
        private DateTime _updated;
        private DateTime _added;
        private bool _active;
        private bool _verified;

        public Plugin() { }
        public Plugin(byte[] data)
        {
            Unpack(data);
        }

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public long DeveloperID
        {
            get { return _developerid; }
            set { _developerid = value; }
        }

        public string RunURL
        {
            get { return _runurl; }
            set { _runurl = value; }
        }

        public string[] Extensions
        {
            get { return _exts; }
            set { _exts = value; }
        }

        public DateTime Updated
        {
            get { return _updated; }
            set { _updated = value; }
        }

        public DateTime Added
        {
            get { return _added; }
            set { _added = value; }
        }

        public bool Active
        {
            get { return _active; }
            set { _active = value; }
        }

        public bool Verified
        {
            get { return _verified; }
            set { _verified = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public PluginVerb Verb
        {
            get { return _verb; }
            set { _verb = value; }
        }

        #region ITransmittable Members

        /// <summary>
        /// The field order here must match Unpack exactly. Dates travel as UTC file times in an
        /// Int64, and the verb travels as an Int16.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(this._id);
                    bw.Write(this._developerid);
                    bw.Write(this._name);
                    bw.Write(this._runurl);
                    bw.Write(string.Join(",", this._exts));
                    bw.Write((short)this._verb);
                    bw.Write(this._description);
                    // ToFileTimeUtc throws for dates before 1601, which includes a default
                    // DateTime, so Updated and Added must be set before packing.
                    bw.Write(this._updated.ToFileTimeUtc());
                    bw.Write(this._added.ToFileTimeUtc());
                    bw.Write(this._active);
                    bw.Write(this._verified);
                }
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    this._id = br.ReadInt32();
                    this._developerid = br.ReadInt64();
                    this._name = br.ReadString();
                    this._runurl = br.ReadString();
                    string ex = br.ReadString();
                    // Splitting on a plain comma gives one empty extension for an empty string,
                    // not an empty array.
                    this._exts = Regex.Split(ex, ",");
                    this._verb = (PluginVerb)br.ReadInt16();
                    this._description = br.ReadString();
                    long t = br.ReadInt64();
                    // FromFileTimeUtc returns a DateTime of kind Utc, so a Local value that was
                    // packed comes back as the same instant expressed in UTC.
                    this._updated = DateTime.FromFileTimeUtc(t);
                    t = br.ReadInt64();
                    this._added = DateTime.FromFileTimeUtc(t);
                    this._active = br.ReadBoolean();
                    this._verified = br.ReadBoolean();
                }
            }
        }

        #endregion
    }


    /*------------------------------------------------------------*/

    public class PluginSession
    {


        public PluginSession()
        {


        }
    }


    /*-----------------------------------------------------------*/

    public class RegistryHastable : ITransmittable
    {
        /// <summary>
        /// Pack requires string keys. The values may be byte arrays, string arrays or any other
        /// object, which is written through ToString.
        /// </summary>
        Hashtable _table;

        public RegistryHastable(Hashtable table)
        {
            _table = table;
        }

        public RegistryHastable(byte[] data)
        {
            Unpack(data);
        }

        public Hashtable Table
        {
            get
            {
                return _table;
            }
            set
            {
                _table = value;
            }
        }

        #region ITransmittable Members
        /// <summary>
        /// Every value is flattened to a string, so the table rebuilt by Unpack holds only strings.
        /// Byte arrays become hex, string arrays become a comma list, and other values become their
        /// ToString text. A null value makes o.ToString throw.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    // The count comes first so Unpack knows how many key and value pairs follow.
                    bw.Write(_table.Keys.Count);

                    foreach (string key in _table.Keys)
                    {
                        object o = _table[key];
                        if (o is byte[])
                        {
                            byte[] d = (byte[])o;
                            bw.Write(key);
                            // Example: {0x0A, 0xFF} is written as "0AFF".
                            bw.Write(GetString(d));
                        }
                        else if (o is string[])
                        {
                            string[] ss = (string[])o;
                            bw.Write(key);
                            bw.Write(GetString(ss));
                        }
                        else
                        {
                            bw.Write(key);
                            bw.Write(o.ToString());
                        }
                    }
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Always replaces the table with a new one. Hashtable.Add throws ArgumentException if the
        /// payload repeats a key.
        /// </summary>
        public void Unpack(byte[] data)
        {
            _table = new Hashtable();
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    int size = br.ReadInt32();
                    for (int i = 0; i < size; i++)
                    {
                        string key = br.ReadString();
                        string value = br.ReadString();
                        _table.Add(key, value);
                    }
                }
            }
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, and an empty array gives an empty string.
        /// </summary>
        private string GetString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Joins the strings with commas: {"a", "b"} gives "a,b", and an empty array gives an empty
        /// string.
        /// </summary>
        private string GetString(string[] strings)
        {
            StringBuilder sb = new StringBuilder();
            if (strings.Length == 0)
                return "";

            if (strings.Length > 0)
                sb.Append(strings[0]);
            for (int i = 1; i < strings.Length; i++)
            {
                sb.Append(",");
                sb.Append(strings[i]);
            }

            return sb.ToString();
        }
        #endregion
    }

    /*------------------------------------------------------------*/

    public class ServerDetails : ITransmittable
    {
        private short _id;
        private string _name;
        private string _dbid;
        private string _ip;
        private bool _online;

        public ServerDetails()
        { }

        public ServerDetails(byte[] data)
        {
            Unpack(data);
        }

        public short Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string DBId
        {
            get { return _dbid; }
            set { _dbid = value; }
        }

        public string IP
        {
            get { return _ip; }
            set { _ip = value; }
        }

        public bool Online
        {
            get { return _online; }
            set { _online = value; }
        }

        #region ITransmittable Members

        /// <summary>
        /// Field order: Int16 id, name, database id, the IP as text, and the online flag. None of
        /// the strings may be null, because BinaryWriter rejects a null string.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(this._id);
                    bw.Write(this._name);
                    bw.Write(this._dbid);
                    bw.Write(this._ip);
                    bw.Write(this._online);
                }
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    // Reads exactly the fields Pack writes, with no optional trailing fields, so a
                    // short payload throws EndOfStreamException.
                    this._id = br.ReadInt16();
                    this._name = br.ReadString();
                    this._dbid = br.ReadString();
                    this._ip = br.ReadString();
                    this._online = br.ReadBoolean();
                }
            }
        }

        #endregion
    }
}
