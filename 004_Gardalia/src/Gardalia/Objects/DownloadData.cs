/*
 * Holds a file id, data id, partial checksum, partial hash, position and encrypted flag, and
 * converts them to bytes and back. Pack writes the fields in a fixed order with BinaryWriter.
 * Unpack reads them in the same order, but it decides how much of the tail to read from the number
 * of bytes left after the checksum.
 */
using System.Diagnostics;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    public class DownloadData : ITransmittable
    {
        private string _fileid;
        private long _dataid;
        private ulong _partialchecksum;
        /// <summary>
        /// Starts as an empty array, so a fresh instance that never gets a hash packs zero hash
        /// bytes.
        /// </summary>
        private byte[] _partialhash = new byte[0];
        private long _position;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _encrypted;

        public DownloadData()
        {
        }

        public DownloadData(byte[] data)
        {
            Unpack(data);
        }

        public string FileId
        {
            get { return _fileid; }
            set { _fileid = value; }
        }

        public long DataId
        {
            get { return _dataid; }
            set { _dataid = value; }
        }

        public ulong PartialChecksum
        {
            get { return _partialchecksum; }
            set { _partialchecksum = value; }
        }

        public byte[] PartialHash
        {
            get { return _partialhash; }
            set { _partialhash = value; }
        }

        public long Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public bool Encrypted
        {
            get
            {
                return _encrypted;
            }
            set
            {
                _encrypted = value;
            }
        }

        /// <summary>
        /// The string is written with a length prefix, but the hash array is written raw with no
        /// length, so Unpack must infer the hash size from the bytes that remain. FileId must be
        /// set first, because BinaryWriter rejects a null string.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(buffer))
                {
                    writer.Write(_fileid);
                    writer.Write(_dataid);
                    writer.Write(_partialchecksum);
                    writer.Write(_partialhash);
                    writer.Write(_position);
                    writer.Write(Encrypted);
                }
                return buffer.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream buffer = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(buffer))
                {
                    _fileid = reader.ReadString();
                    _dataid = reader.ReadInt64();
                    _partialchecksum = reader.ReadUInt64();

                    // After the string, the 8-byte data id and the 8-byte checksum, a remainder of
                    // exactly 121 bytes is read as a 112-byte hash, an 8-byte position and a
                    // 1-byte flag (112 + 8 + 1 = 121).
                    if (buffer.Length - buffer.Position == 121)
                    {
                        _partialhash = reader.ReadBytes(112);
                        _position = reader.ReadInt64();
                        Encrypted = reader.ReadBoolean();
                    }
                    else
                    {
                        // Any other remainder is read piece by piece, and each field is read only
                        // if enough bytes are left; otherwise it keeps its current value. For
                        // example, a Pack with an empty hash leaves 9 bytes: the hash is skipped,
                        // then the position and flag are read.
                        if (buffer.Length - buffer.Position >= 104)
                        {
                            _partialhash = reader.ReadBytes(104);
                        }
                        if (buffer.Length - buffer.Position >= 8)
                        {
                            _position = reader.ReadInt64();
                        }
                        if (buffer.Length - buffer.Position >= 1)
                        {
                            Encrypted = reader.ReadBoolean();
                        }
                    }
                }
            }
        }
    }
}
