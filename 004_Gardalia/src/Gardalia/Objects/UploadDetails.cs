using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// The UploadDetails class
    /// </summary>
    public class UploadDetails : ITransmittable
    {
        // Private data
        private Int64 _dataid;
        /// <summary>
        /// Offset of the next byte to send, in bytes. It stays below or equal to Size while an
        /// upload is in progress.
        /// </summary>
        private Int64 _currentsize;
        private Int64 _size;
        private string _hash;
        private string _fileid;
        private Int64 _checksum;
        private decimal _partialchecksum;
        private bool? _backup;
        /// <summary>
        /// The default matters in Unpack. A frame that ends before this field leaves it true.
        /// </summary>
        private bool _needsthumbnail = true; // Default to true

        // Constructor
        public UploadDetails(byte[] data)
        {
            // Unpack the data
            Unpack(data);
        }

        // Packed Constructor
        public UploadDetails(Int64 dataid, Int64 currentsize, Int64 size, string hash, string fileid, decimal PartialChecksum, bool backup)
        {
            // Checksum is not set here and stays 0 until assigned. NeedsThumbnail keeps its
            // default of true.
            _dataid = dataid;
            _currentsize = currentsize;
            _size = size;
            _hash = hash;
            _fileid = fileid;
            _partialchecksum = PartialChecksum;
            _backup = backup;
        }

        #region Public properties

        /// <summary>
        /// (Optional) Backup flag
        /// </summary>
        public bool? Backup
        {
            get
            {
                return _backup;
            }
            set
            {
                _backup = value;
            }
        }

        /// <summary>
        /// The file id
        /// </summary>
        public string FileId
        {
            get
            {
                return _fileid;
            }
        }


        /// <summary>
        /// The hash
        /// </summary>
        public string Hash
        {
            get
            {
                return _hash;
            }
        }

        /// <summary>
        /// The data id
        /// </summary>
        public Int64 DataId
        {
            get
            {
                return _dataid;
            }
            set
            {
                _dataid = value;
            }
        }

        /// <summary>
        /// The amount of data sent so far (the offset)
        /// </summary>
        public Int64 CurrentSize
        {
            get
            {
                return _currentsize;
            }
            set
            {
                _currentsize = value;
            }
        }

        /// <summary>
        /// The size in bytes of this file
        /// </summary>
        public Int64 Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
            }
        }

        /// <summary>
        /// The checksum calculated across the whole file
        /// </summary>
        public Int64 Checksum
        {
            get
            {
                return _checksum;
            }
            set
            {
                _checksum = value;
            }
        }

        /// <summary>
        /// The checksum made across the start and end of the file
        /// </summary>
        public decimal PartialChecksum
        {
            get
            {
                return _partialchecksum;
            }
            set
            {
                _partialchecksum = value;
            }
        }

        /// <summary>
        /// Gets or sets the flag that causes a thumbnail to be uploaded
        /// </summary>
        public bool NeedsThumbnail
        {
            get
            {
                return _needsthumbnail;
            }
            set
            {
                _needsthumbnail = value;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Packs the object into a frame
        /// </summary>
        public byte[] Pack()
        {
            // Frame layout: three Int64 values (24 bytes), hash and file id as length-prefixed
            // strings, an Int64 checksum, a 16-byte decimal, the thumbnail flag, then an optional
            // backup byte. Unpack reads in this exact order, so both methods must change together.
            using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(_dataid);
                writer.Write(_currentsize);
                writer.Write(_size);
                // A null hash is written as an empty string, so a round trip turns null into "".
                writer.Write(_hash == null ? string.Empty : _hash);
                writer.Write(_fileid);
                writer.Write(_checksum);
                writer.Write(_partialchecksum);
                writer.Write(_needsthumbnail);
                // Backup is written only when it has a value, which makes the frame one byte
                // shorter when it is null. For example, an empty hash with file id "ab" gives
                // 24+1+3+8+16+1 = 53 bytes, or 54 with backup.
                if (_backup != null)
                    writer.Write((bool)_backup);
                return ms.ToArray();
            }

        }

        /// <summary>
        /// Unpacks from a byte array
        /// </summary>
        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                _dataid = reader.ReadInt64();
                _currentsize = reader.ReadInt64();
                _size = reader.ReadInt64();
                _hash = reader.ReadString();
                _fileid = reader.ReadString();
                _checksum = reader.ReadInt64();
                _partialchecksum = reader.ReadDecimal();
                // Trailing fields are read only if bytes remain, so shorter frames still parse. A
                // missing thumbnail flag keeps its current value.
                if (ms.Position < ms.Length)
                    _needsthumbnail = reader.ReadBoolean();
                // Presence is positional: backup can only follow the thumbnail flag. In a new
                // instance a missing backup byte leaves Backup null.
                if (ms.Position < ms.Length)
                    _backup = reader.ReadBoolean();
            }
        }

        /// <summary>
        /// Backup is not included in this text.
        /// </summary>
        public override string ToString()
        {
            return
                string.Format(
                    "DataID: {0}. CurrentSize: {1}. Size: {2}. Hash: {3}. FileId: {4}. Checksum: {5}. PartialChecksum: {6}. NeedsThumbnail: {7}",
                    _dataid, _currentsize, _size, _hash, _fileid, _checksum, _partialchecksum, _needsthumbnail);
        }
        #endregion
    }
}
