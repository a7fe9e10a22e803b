/*
 * Decides whether a backup path is excluded by one rule: a pattern matched by contains,
 * starts-with, ends-with or regex, limited to files, folders or both. Both the typed constructor
 * and Unpack end in Setup, which expands %NAME% environment tokens and builds the Regex, and only
 * Setup sets IsValid. The parameterless constructor skips Setup, so its instances never match.
 * Setting CompareString afterwards does not rerun Setup. Pack and Unpack carry the rule as two
 * Int16 enum values and a length-prefixed string.
 */
using System;
using System.IO;
using System.Diagnostics;
using Gardalia.Interfaces;
using System.Text.RegularExpressions;

namespace Gardalia.Objects
{
	[Serializable()]
	public class BackupExclusion : ITransmittable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private BackupExclusionType _ExclusionType;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private FileType _FileType;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _CompareString;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _IsValid;

		/// <summary>
		/// Built by Setup only for the Regex type, and read by Compare only in that case.
		/// </summary>
		private Regex tocheck; 

		public BackupExclusion() { }
		
		public BackupExclusion(byte[] data)
		{
			this.Unpack(data);
		}

		public BackupExclusion(BackupExclusionType exclusionType, string compareString, FileType type)
		{
			this.ExclusionType = exclusionType;
			// The lowercased pattern only matches paths of any case when Compare is called with
			// ignoreCase true. A Regex pattern keeps its case, since \D or \S lowercased means the
			// opposite; it matches ignoring case instead.
			this.CompareString = exclusionType == BackupExclusionType.Regex ? compareString : compareString.ToLower();
			this.FileType = type;
			this.Setup();
		}

		public BackupExclusionType ExclusionType
		{
			get { return this._ExclusionType; }
			set { this._ExclusionType = value; }
		}

		public FileType FileType
		{
			get { return this._FileType; }
			set { this._FileType = value; }
		}

		public string CompareString
		{
			get { return this._CompareString; }
			set { this._CompareString = value; }
		}

		/// <summary>
		/// Stays false after the parameterless constructor, and after Setup meets a missing
		/// variable, so Compare then matches nothing.
		/// </summary>
		public bool IsValid
		{
			get { return _IsValid; }
			private set { _IsValid = value; }
		}

		/// <summary>
		/// Case-sensitive form: non-Regex patterns are stored lowercased, so a path with capitals
		/// such as C:\Temp fails to match them here.
		/// </summary>
		public bool Compare(string path, bool isFile)
		{
			return this.Compare(path, false, isFile);
		}

		public bool Compare(string path, bool ignoreCase, bool isFile)
		{
			if (!this.IsValid)
				return false;

			// A File rule skips folders and a Folder rule skips files; any other FileType checks
			// both.
			if (isFile && this.FileType == FileType.Folder)
				return false;
			else if (!isFile && this.FileType == FileType.File)
				return false;

			// Only the path is lowercased here, since the pattern already is for every type but
			// Regex.
			string use_path = ignoreCase ? path.ToLower() : path;

			switch (this.ExclusionType)
			{
				case BackupExclusionType.Contains:					
					return use_path.IndexOf(this.CompareString, StringComparison.Ordinal) >= 0;
				case BackupExclusionType.EndsWith:
					return use_path.EndsWith(this.CompareString, StringComparison.Ordinal);
				case BackupExclusionType.StartsWith:
					return use_path.StartsWith(this.CompareString, StringComparison.Ordinal);
				case BackupExclusionType.Regex:
					return tocheck.IsMatch(use_path);
				default:
					return false;
			}
		}

		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter bw = new BinaryWriter(ms))
			{
				// Unpack reads these three values back in this same order.
				bw.Write((short)ExclusionType);
				bw.Write((short)FileType);
				bw.Write(CompareString);

				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader br = new BinaryReader(ms))
			{
				ExclusionType = (BackupExclusionType)br.ReadInt16();
				FileType = (FileType)br.ReadInt16();
				CompareString = br.ReadString();
				// Mirrors the constructor by lowercasing every pattern except a Regex one before
				// Setup expands its tokens.
				if (ExclusionType != BackupExclusionType.Regex)
					CompareString = CompareString.ToLower();
				
				Setup();
			}
		}

		private void Setup()
		{
			// Replaces %NAME% tokens with lowercased environment values; with TEMP set to C:\Tmp,
			// %temp%\cache becomes c:\tmp\cache.
			int startIndex = CompareString.IndexOf('%');

			// A % in the last two characters cannot open a token with both a name and a closing %,
			// so the loop stops there.
			while (startIndex > -1 && startIndex < CompareString.Length - 2)
			{
				int endIndex = CompareString.IndexOf('%', startIndex + 1);

				if (endIndex > -1)
				{
					string token = CompareString.Substring(startIndex, 1 + endIndex - startIndex);
					string envVar = Environment.GetEnvironmentVariable(token.Trim(new[] {'%'}));

					if (String.IsNullOrEmpty(envVar))
					{
						// Returns before the Regex is built, leaving the pattern partly expanded
						// and Compare returning false.
						this.IsValid = false;
						return;
					}

					string value = envVar.ToLower();
					CompareString = CompareString.Replace(token, value);

					// Resumes past the inserted value, so a % inside that value is not read as a
					// new token.
					int resumeIndex = startIndex + value.Length;
					startIndex = resumeIndex < CompareString.Length ? CompareString.IndexOf('%', resumeIndex) : -1;
				} else
					startIndex = -1;
			}

			if (ExclusionType == BackupExclusionType.Regex)
			{
				tocheck = new Regex(CompareString, RegexOptions.Compiled | RegexOptions.IgnoreCase);
			}

			this.IsValid = true;
		}
	}
}
