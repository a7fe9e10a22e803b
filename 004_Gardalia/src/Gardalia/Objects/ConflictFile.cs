/*
 * Holds one file or folder record in a single shape that can be built from a client-side
 * GardaliaFileData or from a server File plus a separately supplied path, so both sides can be
 * read through the same properties. The properties simply read and write the backing fields. Clone
 * makes a new instance with the same values, and ToFile turns the record back into a File. Values
 * the client constructor does not read from its source get fixed defaults there.
 */
using System;

namespace Gardalia.Objects
{
    public class ConflictFile
    {
        /// <summary>
        /// Like the parent id and name, this starts as an empty string, so an instance made by the
        /// parameterless constructor has non-null strings until they are set.
        /// </summary>
        internal string _id = string.Empty;
        private string _parentid = string.Empty;
        private string _name = string.Empty;
        private FileType _type;
        private ShareType _sharetype;
        private long _dataid;
        private byte[] _rowversion;
        private long _updatedbyclientid;
        private DateTime _creationtime;
        private bool _readonly;
        private bool _hidden;
        /// <summary>
        /// In the client constructor DateTime.MinValue marks a record that is not deleted. A
        /// deleted client record gets a real date instead.
        /// </summary>
        private DateTime _deleteddate;
        private long _addedby;
        private long _shareid;
        private string _path;
        private bool _isbackup;

        public ConflictFile()
        {
        }

        /// <summary>
        /// The client record is not read for the updating client, creation time or adder, so these
        /// become 0, DateTime.MinValue and 0. The deleted flag is turned into a date.
        /// </summary>
        public ConflictFile(GardaliaFileData clientFile)
        {
            _id = clientFile.Id;
            _parentid = clientFile.ParentId;
            _name = clientFile.FileName;
            _type = clientFile.Type;
            _dataid = clientFile.DataId;
            _rowversion = clientFile.RowVersion;
            _readonly = clientFile.ReadOnly;
            _hidden = clientFile.Hidden;
            _shareid = clientFile.ShareId;
            _parentid = clientFile.ParentId;
            _path = clientFile.Path;
            _sharetype = clientFile.ShareType;
            _isbackup = clientFile.Backup;

            _updatedbyclientid = 0;
            _creationtime = DateTime.MinValue;
            // A deleted client record is stamped with DateTime.Now, the local time when this
            // object is built, not a time taken from the record. A live one gets
            // DateTime.MinValue.
            _deleteddate = clientFile.Deleted ? DateTime.Now : DateTime.MinValue;
            _addedby = 0;
        }

        /// <summary>
        /// The path comes from the serverPath argument rather than from the File. The updating
        /// client, creation time, deleted date and adder are taken directly from the server values.
        /// </summary>
        public ConflictFile(File serverFile, string serverPath)
        {
            _id = serverFile.Id;
            _parentid = serverFile.ParentId;
            _name = serverFile.Name;
            _type = serverFile.Type;

            _dataid = serverFile.DataId;
            _rowversion = serverFile.RowVersion;
            _readonly = serverFile.ReadOnly;
            _hidden = serverFile.Hidden;
            _shareid = serverFile.ShareId;

            _path = serverPath;
            _updatedbyclientid = serverFile.UpdatedByClientId;
            _creationtime = serverFile.CreationTime;
            _deleteddate = serverFile.DeletedDate;
            _addedby = serverFile.AddedBy;
            _sharetype = serverFile.ShareType;
            _isbackup = serverFile.Backup;
        }

        #region Properties

        public bool IsFile
        {
            // IsFile and IsFolder each compare against one enum value, so a type equal to neither
            // makes both false.
            get { return _type == FileType.File; }
        }

        public bool IsFolder
        {
            get { return _type == FileType.Folder; }
        }

        public bool IsBackup
        {
            get { return _isbackup; }
            set { _isbackup = value; }
        }

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string ParentId
        {
            get { return _parentid; }
            set { _parentid = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public FileType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public long DataId
        {
            get { return _dataid; }
            set { _dataid = value; }
        }

        public byte[] RowVersion
        {
            get { return _rowversion; }
            set { _rowversion = value; }
        }

        public long UpdatedByClientId
        {
            get { return _updatedbyclientid; }
            set { _updatedbyclientid = value; }
        }

        public DateTime CreationTime
        {
            get { return _creationtime; }
            set { _creationtime = value; }
        }

        public bool ReadOnly
        {
            get { return _readonly; }
            set { _readonly = value; }
        }

        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }

        public DateTime DeletedDate
        {
            get { return _deleteddate; }
            set { _deleteddate = value; }
        }

        public long AddedBy
        {
            get { return _addedby; }
            set { _addedby = value; }
        }

        public long ShareId
        {
            get { return _shareid; }
            set { _shareid = value; }
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public ShareType ShareType
        {
            get { return _sharetype; }
            set { _sharetype = value; }
        }

        #endregion Properties

        /// <summary>
        /// Copies every field into a new instance. RowVersion is copied as a reference, so the
        /// clone and the original share one byte array, and a change to its contents shows in both.
        /// </summary>
        public ConflictFile Clone()
        {
            return new ConflictFile
                         {
                             Id = _id,
                             AddedBy = AddedBy,
                             CreationTime = CreationTime,
                             DataId = DataId,
                             DeletedDate = DeletedDate,
                             Hidden = Hidden,
                             Name = Name,
                             ParentId = ParentId,
                             Path = Path,
                             ReadOnly = ReadOnly,
                             ShareId = ShareId,
                             Type = Type,
                             UpdatedByClientId = UpdatedByClientId,
                             RowVersion = RowVersion,
                             ShareType = ShareType,
                             _isbackup = IsBackup
                         };
        }

        /// <summary>
        /// Passes Id to the File constructor and sets the rest through properties. Path is not
        /// among them, so a path given to the server constructor does not reach the returned File.
        /// </summary>
        public File ToFile()
        {
            return new File(Id)
                        {
                            AddedBy = AddedBy,
                            CreationTime = CreationTime,
                            DataId = DataId,
                            DeletedDate = DeletedDate,
                            Hidden = Hidden,
                            Name = Name,
                            ParentId = ParentId,
                            ReadOnly = ReadOnly,
                            ShareId = ShareId,
                            Type = Type,
                            UpdatedByClientId = UpdatedByClientId,
                            RowVersion = RowVersion,
                            ShareType = ShareType,
                            Backup = _isbackup
                        };
        }
    }
}
