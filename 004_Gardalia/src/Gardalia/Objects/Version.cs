/*
 * Version record that converts to and from a byte frame through Pack and Unpack. The file id has
 * two forms, a string and raw GUID bytes. The getter fills the string from the bytes when needed,
 * and setting a different string clears the bytes, so Pack writes whichever form is current. Both
 * methods must keep the same field order.
 */
using System;
using System.Diagnostics;
using System.IO;
using Gardalia.Exceptions;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    [Serializable]
    public class Version : ITransmittable
    {
        private Int64 _id;
        private string _fileid;
        private Int64 _dataid;
        private int _versionnumber;
        private DateTime _timestamp;
        private Int64 _size;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private byte[] _rawfileidbytes;

        public Version()
        {
        }

        // Create version based on ID
        public Version(Int64 id)
        {
            _id = id;
        }

        public Version(byte[] data)
        {
            Unpack(data);
        }

        // Properties
        /// <summary>
        /// The ID of this version
        /// </summary>
        public Int64 Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// The ID of the file
        /// </summary>
        public string FileId
        {
            get
            {
                // The conversion runs only when no string is held and raw bytes exist; the result
                // is cached, and the bytes are kept.
                if (String.IsNullOrEmpty(_fileid) && RawFileIdBytes != null)
                {
                    _fileid = RawFileIdBytes.ToGuidString();
                }
                return _fileid;
            }
            set
            {
                // Setting the same value keeps RawFileIdBytes; a different value drops them, so
                // Pack falls back to writing the string.
                if (_fileid != value)
                {
                    _fileid = value;
                    RawFileIdBytes = null;
                }
            }
        }

        /// <summary>
        /// The ID of the version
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
        /// The version number of the file
        /// </summary>
        public int VersionNumber
        {
            get
            {
                return _versionnumber;
            }
            set
            {
                _versionnumber = value;
            }
        }

        /// <summary>
        /// Time stamp of when this version was uploaded
        /// </summary>
        public DateTime TimeStamp
        {
            get
            {
                return _timestamp;
            }
            set
            {
                _timestamp = value;
            }
        }

        /// <summary>
        /// The size in bytes of this version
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

        public byte[] RawFileIdBytes
        {
            get { return _rawfileidbytes; }
            // Only subclasses can set the bytes; within this class they are only cleared, by the
            // FileId setter.
            protected set { _rawfileidbytes = value; }
        }

        /// <summary>
        /// Pack this object
        /// </summary>
        public byte[] Pack()
        {
            using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
            {
                writer.Write(_id);
                // Raw bytes take priority over the string. A null string is written as empty, so
                // Unpack's ReadString still finds a length prefix.
                if(RawFileIdBytes!=null)
                    writer.WriteGuid(RawFileIdBytes);
                else
                    writer.Write(_fileid ?? String.Empty);
                writer.Write(_dataid);
                writer.Write(_versionnumber);
                // MinValue is written as 0, which Unpack maps back to MinValue. The 0 becomes a
                // long here, so either branch writes eight bytes for ReadInt64. ToFileTimeUtc
                // throws for times earlier than the FILETIME range.
                writer.Write(_timestamp == DateTime.MinValue ? 0 : _timestamp.ToFileTimeUtc());
                writer.Write(_size);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
                using (BinaryReader reader = new BinaryReader(ms))
            {
                _id = reader.ReadInt64();
                // The value goes through the FileId setter, so a string that differs from the
                // current one clears any raw bytes.
                FileId = reader.ReadString();
                _dataid = reader.ReadInt64();
                _versionnumber = reader.ReadInt32();
                var l = reader.ReadInt64();
                // A stored 0 gives DateTime.MinValue; any other value is read as UTC FILETIME
                // ticks.
                _timestamp = l == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(l);

                // Size is optional at the end: a frame that stops after the timestamp leaves _size
                // at its previous value, which is 0 for a new instance.
                if (ms.Position < ms.Length)
                {
                    _size = reader.ReadInt64();
                }
            }
        }
    }
}
