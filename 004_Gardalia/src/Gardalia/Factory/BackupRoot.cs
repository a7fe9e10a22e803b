using System.Collections;
using Gardalia.Common;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Factory
{
	/// <summary>
	/// A folder chosen for backup, with the paths excluded below it and the paths included again
	/// below an exclusion. The deepest of them that holds a path decides whether it is backed up.
	/// </summary>
	public class BackupRoot : IBackupRoot
	{
		private PathCollection _inclusions = new PathCollection();
		private PathCollection _exclusions = new PathCollection();

		public BackupRoot(string path)
		{
			Path = path;
		}

		public BackupRoot(GardaliaFileData fileData)
			: this((fileData.FullDataPath ?? fileData.Path ?? fileData.FileName).TrimEnd('/', '\\'))
		{
			Id = fileData.Id;
			Hidden = fileData.Hidden;
		}

		public string Path { get; private set; }

		/// <summary>
		/// The metadata id of the root folder, once it has one.
		/// </summary>
		public string Id { get; set; }

		public bool Hidden { get; set; }

		public ICollection Inclusions
		{
			get { return _inclusions.Paths; }
		}

		public ICollection Exclusions
		{
			get { return _exclusions.Paths; }
		}

		public bool IsPathExcluded(string path, bool isFolder)
		{
			string exclusion = Deepest(_exclusions, path);
			if (exclusion == null)
				return false;
			string inclusion = Deepest(_inclusions, path);
			return inclusion == null || inclusion.Length < exclusion.Length;
		}

		public bool PathHasInclusions(string path)
		{
			return _inclusions.Find(path).SubPaths.Count > 0;
		}

		public bool PathHasExclusions(string path)
		{
			PathSearchResult result = _exclusions.Find(path);
			return result.IsExactMatch || result.SubPaths.Count > 0;
		}

		/// <summary>
		/// False when the path is already excluded.
		/// </summary>
		public bool ExcludePath(string path)
		{
			if (IsPathExcluded(path, true))
				return false;
			RemoveSelfAndBelow(_inclusions, path);
			RemoveSelfAndBelow(_exclusions, path);
			_exclusions.Add(path);
			return true;
		}

		public void IncludePath(string path)
		{
			RemoveSelfAndBelow(_exclusions, path);
			RemoveSelfAndBelow(_inclusions, path);
			if (IsPathExcluded(path, true))
				_inclusions.Add(path);
		}

		/// <summary>
		/// Takes in the inclusions and exclusions of another root; withSettings also takes its
		/// hidden flag and id.
		/// </summary>
		public void Merge(BackupRoot other, bool withSettings)
		{
			if (other == null)
				return;
			_inclusions.AddRange(other._inclusions);
			_exclusions.AddRange(other._exclusions);
			if (withSettings)
			{
				Hidden = other.Hidden;
				if (Id == null)
					Id = other.Id;
			}
		}

		public BackupRoot Clone()
		{
			BackupRoot clone = new BackupRoot(Path) { Id = Id, Hidden = Hidden };
			clone._inclusions = _inclusions.Clone();
			clone._exclusions = _exclusions.Clone();
			return clone;
		}

		public override bool Equals(object obj)
		{
			BackupRoot other = obj as BackupRoot;
			return other != null && PathUtils.PathsAreEqual(Path, other.Path) && Hidden == other.Hidden
				&& _inclusions.Equals(other._inclusions) && _exclusions.Equals(other._exclusions);
		}

		public override int GetHashCode()
		{
			return Path.ToLowerInvariant().GetHashCode();
		}

		private static string Deepest(PathCollection paths, string path)
		{
			PathSearchResult result = paths.Find(path);
			if (result.IsExactMatch)
				return path;
			string deepest = null;
			foreach (string super in result.SuperPaths)
				if (deepest == null || super.Length > deepest.Length)
					deepest = super;
			return deepest;
		}

		private static void RemoveSelfAndBelow(PathCollection paths, string path)
		{
			PathSearchResult result = paths.Find(path);
			ArrayList remove = new ArrayList(result.SubPaths);
			if (result.IsExactMatch)
				remove.Add(path);
			foreach (string p in remove)
				paths.Remove(p);
		}
	}
}
