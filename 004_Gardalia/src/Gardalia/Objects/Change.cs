/*
 * Describes a single change to an item and a conflict between client and server versions of a
 * file. Change holds a change type plus the item's old name and old parent id; it compares by
 * those three values and serialises them with BinaryWriter. Conflict pairs a client and a server
 * ConflictFile with suggested names, a conflict type, the client's changes and a chosen
 * resolution. Two conflicts compare equal by the ids of their files, whichever side each file sits
 * on.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
  public class Change : ITransmittable
	{
		private ChangeType _type;
		private string _oldname = string.Empty;
		private string _oldparentid = string.Empty;
		private bool _processed = false;

		public Change(ChangeType type, string oldname)
		{
			_type = type;
			_oldname = oldname;
		}


		public Change(ChangeType type, string oldname, string oldparentid)
		{
			this._type = type;
			_oldparentid = oldparentid;
			_oldname = oldname;
		}

		public Change(ChangeType type)
		{
			_type = type;
			_oldname = string.Empty;
		}

		public bool IsStructural
		{
			get
			{
				// Depends on the numeric order of ChangeType: every value below Move counts as
				// structural, and Update and Duplicate are added explicitly.
				return _type < ChangeType.Move || _type == ChangeType.Update || _type == ChangeType.Duplicate;
			}
		}

		public ChangeType Type
		{
			get
			{
				return _type;
			}
		}

		public string OldName
		{
			get
			{
				return _oldname;
			}
		}

		public string OldParentId
		{
			get
			{
				return _oldparentid;
			}
		}

		public bool Processed
		{
			get
			{
				return _processed;
			}
			set
			{
				_processed = value;
			}
		}


		public override bool Equals(object obj)
		{
			Change that = obj as Change;

			return that == null ? false : (that.OldName == OldName && that.OldParentId == OldParentId && that.Type == Type);
		}

		/// <summary>
		/// Hashes the concatenation of the same three values Equals compares, so changes that are
		/// equal always hash the same.
		/// </summary>
		public override int GetHashCode()
		{
			string hex = OldParentId + Type.ToString() + OldName;
			return hex.GetHashCode();
		}

		#region ITransmittable

		/// <summary>
		/// Layout is the type as a 16-bit integer, then the old name and old parent id as
		/// length-prefixed UTF-8 strings, and Unpack reads them back in that order. Neither string
		/// may be null, since BinaryWriter.Write throws on a null string.
		/// </summary>
		public byte[] Pack()
		{
			byte[] output;

			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write((Int16)_type);
					writer.Write(_oldname);
					writer.Write(_oldparentid);
				}

				output = stream.ToArray();
			}

			return output;
		}

		public void Unpack(byte[] data)
		{
			using (MemoryStream stream = new MemoryStream(data))
			{
				using (BinaryReader reader = new BinaryReader(stream))
				{
					_type = (ChangeType)reader.ReadInt16();
					_oldname = reader.ReadString();
					_oldparentid = reader.ReadString();
				}
			}
		}

		#endregion
	}

	public class Conflict
	{
		private ConflictFile _clientfile;
		private ConflictFile _serverfile;
		private ConflictFile _resolution;

		private ConflictType _type;
		private ConflictResolutionType _resolutiontype;

		private Change[] _clientchanges;

		private string _namesuggestionclient;
		private string _namesuggestionserver;

		public Conflict(ConflictFile clientfile, string clientnamesuggestion, ConflictFile serverfile, string servernamesuggestion,
		  ConflictType type, Change[] clientchanges)
		{
			_clientfile = clientfile;
			_namesuggestionclient = clientnamesuggestion;
			_serverfile = serverfile;
			_namesuggestionserver = servernamesuggestion;
			_type = type;
			_clientchanges = clientchanges;
		}

		public string NameSuggestionClient
		{
			get
			{
				return _namesuggestionclient;
			}
			set
			{
				_namesuggestionclient = value;
			}
		}

		public string NameSuggestionServer
		{
			get
			{
				return _namesuggestionserver;
			}
			set
			{
				_namesuggestionserver = value;
			}
		}

		public ConflictFile ClientFile
		{
			get
			{
				return _clientfile;
			}
			set
			{
				_clientfile = value;
			}
		}

		public ConflictFile ServerFile
		{
			get
			{
				return _serverfile;
			}
			set
			{
				_serverfile = value;
			}
		}

		public ConflictFile Resolution
		{
			get
			{
				return _resolution;
			}
			set
			{
				_resolution = value;
			}
		}

		public ConflictType Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
			}
		}

		public ConflictResolutionType ResolutionType
		{
			get
			{
				return _resolutiontype;
			}
			set
			{
				_resolutiontype = value;
			}
		}

		public Change[] ClientChanges
		{
			get
			{
				return _clientchanges;
			}
		}

		public bool IsBackup
		{
			get
			{
				// Uses the server file only when there is no client file; if both are null this
				// throws.
				return _clientfile == null ? _serverfile.IsBackup : _clientfile.IsBackup;
			}
		}

		/// <summary>
		/// obj must be a non-null Conflict because it is cast directly. A match first requires that
		/// both or neither have a server file, and that both or neither are Content conflicts.
		/// Without server files, only the client ids are compared. Otherwise the ids must match
		/// side for side or crosswise, so client X with server Y equals client Y with server X.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (_serverfile == null && ((Conflict)obj).ServerFile != null)
				return false;
			else if (_serverfile != null && ((Conflict)obj).ServerFile == null)
				return false;

			if (Type == ConflictType.Content && ((Conflict)obj).Type != ConflictType.Content || (Type != ConflictType.Content && ((Conflict)obj).Type == ConflictType.Content))
				return false;

			return (_serverfile == null && ((Conflict)obj).ServerFile == null) ?
			  object.Equals(FileId(_clientfile), FileId(((Conflict)obj).ClientFile)) :
			  (object.Equals(FileId(_clientfile), FileId(((Conflict)obj).ClientFile)) && object.Equals(FileId(_serverfile), FileId(((Conflict)obj).ServerFile)) ||
			  object.Equals(FileId(_clientfile), FileId(((Conflict)obj).ServerFile)) && object.Equals(FileId(_serverfile), FileId(((Conflict)obj).ClientFile)));

		}

		/// <summary>
		/// XOR gives the same result in either order, which keeps it consistent with the crosswise
		/// match in Equals; a missing file contributes 0.
		/// </summary>
		public override int GetHashCode()
		{
			object c = FileId(_clientfile);
			object s = FileId(_serverfile);
			return (c == null ? 0 : c.GetHashCode()) ^ (s == null ? 0 : s.GetHashCode());
		}

		/// <summary>
		/// Boxes the id so object.Equals can compare it, and returns null for a missing file so two
		/// missing files compare equal.
		/// </summary>
		private static object FileId(ConflictFile file)
		{
			return file == null ? null : (object)file.Id;
		}
	}
}
