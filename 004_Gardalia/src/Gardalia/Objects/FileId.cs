using System;
using System.IO;
using System.Diagnostics;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// Represents an file or folder from the server
    /// </summary>
    public class FileId : ITransmittable
    {
        private string _id;
        private string _parentId;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool? _backup;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _name;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private FileType _type;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private byte[] _idBytes;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private byte[] _parentIdBytes;

        /// <summary>
        /// Creates a new file ID object
        /// </summary>
        /// <param name="id">Id for the file</param>
        /// <param name="parent">Parent folder ID</param>
        /// <param name="name">File name</param>
        /// <param name="backup">Backup or normal file</param>
        public FileId(string id, string parent, string name, bool backup)
        {
            // Properties are assigned rather than fields so that any raw id bytes are cleared.
            Id = id;
            ParentId = parent;
            Name = name;
            Backup = backup;
        }

        /// <summary>
        /// Creates a new file ID object
        /// </summary>
        /// <param name="id">File ID</param>
        /// <param name="backup">Backup or normal file</param>
        public FileId(string id, bool backup)
        {
            Id = id;
            // Empty strings rather than null, because BinaryWriter.Write(string) throws on null
            // and Pack writes these fields.
            ParentId = string.Empty;
            Name = string.Empty;
            Backup = backup;
        }

        /// <summary>
        /// Creates a new file ID
        /// </summary>
        /// <param name="parent">Parent folder ID</param>
        /// <param name="name">File or folder name</param>
        /// <param name="backup">Backup or normal file</param>
        public FileId(string parent, string name, bool backup)
        {
            // The id is left empty, for an item that has a parent and name but no id yet.
            Id = string.Empty;
            ParentId = parent;
            Name = name;
            Backup = backup;
        }

        /// <summary>
        /// Creates a new file ID object from serialised data
        /// </summary>
        /// <param name="data">Raw data from a call to Pack</param>
        public FileId(byte[] data)
        {
            // Properties on a fresh object start null, so Backup stays null when the data carries
            // no trailing flag.
            Unpack(data);
        }

        /// <summary>
        /// Creates a new file ID object
        /// </summary>
        public FileId()
        {
        }

        /// <summary>
        /// Gets or sets the ID of the file
        /// </summary>
        public string Id
        {
            // The string is built from the raw bytes only once, while it is still empty, and then
            // cached.
            get { 
              if (string.IsNullOrEmpty(_id) && RawIdBytes != null)
              {
                _id = RawIdBytes.ToGuidString();
              }
              return _id;
            }
            set 
            {
              // Setting the same value keeps the raw bytes; a new value drops them so the getter
              // never rebuilds a stale id.
              if (_id != value)
              {
                _id = value;
                RawIdBytes = null;
              }
    				}
        }

        /// <summary>
        /// Gets or sets the id of the parent folder this file resides in
        /// </summary>
        public string ParentId
        {
            get {
              if (string.IsNullOrEmpty(_parentId) && RawParentIdBytes != null)
              { 
                _parentId = RawParentIdBytes.ToGuidString();
              }
              return _parentId;
            }
            set 
            {
              // Same rule as Id: only a changed value clears the raw parent bytes.
              if (_parentId != value)
              {
                _parentId = value;
                RawParentIdBytes = null;
              }
    				}
        }

        /// <summary>
        /// Gets or sets whether this object represents a backup file or an actual file
        /// as some calls straddle both and generate one key for both copies
        /// </summary>
        public bool? Backup
        {
            get { return _backup; }
            set { _backup = value; }
        }

        /// <summary>
        /// Gets or sets the file name
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the type for this object, folder or file
        /// </summary>
        public FileType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Gets or sets the raw bytes for this object
        /// </summary>
        public byte[] RawIdBytes
        {
          get { return _idBytes; }
          protected set { _idBytes = value; }
        }

        /// <summary>
        /// Gets or sets the raw bytes for the parent field
        /// </summary>
        public byte[] RawParentIdBytes
        {
          get { return _parentIdBytes; }
          protected set { _parentIdBytes = value; }
        }

        /// <summary>
        /// Packs this object into a byte array for storage
        /// </summary>
        /// <returns>Serialised byte array</returns>
        public byte[] Pack()
        {
            // Field order here must match Unpack: id, parent, name, type as Int16, then an
            // optional flag.
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    if (RawIdBytes != null)
                    {
                        bw.WriteGuid(RawIdBytes);
                    }
                    else
                    {
                        // Id and ParentId must not be null here, as BinaryWriter.Write(string)
                        // throws; the parameterless constructor leaves them null.
                        bw.Write(Id);
                    }
                    
                    if (RawParentIdBytes != null)
                    {
                        bw.WriteGuid(RawParentIdBytes);
                    }
                    else
                    {
                        bw.Write(ParentId);
                    }
                    bw.Write(Name);
                    // The type is written as two bytes; Unpack reads it back with ReadInt16.
                    bw.Write((short)Type);
                  
                    // The flag is the last and only optional field, so its absence is detected by
                    // end of stream.
                    if (Backup.HasValue)
                    {
                      bw.Write(Backup.Value);
                    }
                }
    
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Unpacks a serialised storage array into this object
        /// </summary>
        /// <param name="data">Byte array of data to unserialise. Must be in the same format as generated by <see cref="FileId.Pack"/></param>
        public void Unpack(byte[] data)
        {
            // Null data makes MemoryStream throw; data cut short makes the readers throw
            // EndOfStreamException.
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    Id = br.ReadString();
                    ParentId = br.ReadString();
                    Name = br.ReadString();
                    Type = (FileType) br.ReadInt16();
                    // Data packed without a flag ends after the type, leaving Backup unchanged.
                    if (ms.Position < ms.Length)
                    {
                      Backup = br.ReadBoolean();
                    }
                }
            }
        }
    }
}
