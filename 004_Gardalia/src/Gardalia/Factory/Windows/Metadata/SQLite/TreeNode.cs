using System;
using System.Collections.Generic;

namespace Gardalia.Factory.Windows.Metadata.SQLite
{
	internal class TreeNode
	{
		public string Identifier;
		public TreeNode Parent;
		public string Name;
		public bool IsFolder;
		public List<TreeNode> Children = new List<TreeNode>();

		public TreeNode(TreeNode parent, string name, string ident, bool isfolder)
		{
			this.Parent = parent;
			this.Name = name;
			this.Identifier = ident;
			this.IsFolder = isfolder;
		}

		public void AddChild(TreeNode node)
		{
			// Locking the list keeps the search and the insert at one position for other threads
			// that lock it.
			lock (Children)
			{ 
				int index = GetInsertIndex (node);
				index = InsertItem (node, index);
			}
		}

		public TreeNode GetChild(string name, bool ignoreCase)
		{
			if (string.IsNullOrEmpty (name))
				return null;

			lock (Children)
			{
				int childIndex = GetChildIndex (name, ignoreCase);
				return childIndex == -1 ? null : Children [childIndex];
			}
		}

		public void RemoveChild(string name, bool ignoreCase)
		{
			if (string.IsNullOrEmpty (name))
			    return;

			lock (Children)
			{
				int childIndex = GetChildIndex (name, ignoreCase);
				if(childIndex != -1)
				{
					Children.RemoveAt (childIndex);
				}
			}
		}

		private int GetChildIndex(string name, bool ignoreCase)
		{
			if (string.IsNullOrEmpty (name))
				return -1;

			lock (Children)
			{
				// We assume the list is sorted so that we can do a binary search.
				if (Children.Count == 0)
					return -1;

				if (Children.Count == 1 && !Children [0].Name.Equals (name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
					return -1;

				if (Children.Count == 1)
					return 0;

				// The list is in ordinal order, so a case-insensitive match is found by scanning,
				// preferring an exact match.
				if (ignoreCase)
				{
					int exact = Children.FindIndex (c => string.Equals (c.Name, name, StringComparison.Ordinal));
					return exact != -1 ? exact : Children.FindIndex (c => string.Equals (c.Name, name, StringComparison.OrdinalIgnoreCase));
				}

				// So we have two or more items in the range, which we'll do a binary search
				// in which we start out looking in the middle.
				int testIndex = Children.Count / 2;
				int upperBound = Children.Count;

				while (testIndex >= 0 && testIndex < Children.Count)
				{
					// Navigation uses ordinal order, matching the order Compare keeps the list in.
					int compare = string.Compare (name, Children [testIndex].Name, StringComparison.Ordinal);
					if (compare == 0)
					{
						// We've found it!
						return testIndex;
					}
					else if (compare < 0)
					{
						// We need to search the bottom half of the range, if any.
						upperBound = testIndex;
						if (testIndex == 0)
							return -1;

						if (testIndex == 1 && !Children [0].Name.Equals (name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
							return -1;
						
						if (testIndex == 1)
							return 0;

						testIndex = testIndex / 2;
					}
					else
					{
						// We need to search the top half if any.
						if (testIndex == Children.Count - 1)
							return -1;

						if (upperBound - testIndex == 0)
							return -1;

						if (upperBound - testIndex == 1)
						{
							compare = string.Compare (Children [testIndex].Name, name, StringComparison.Ordinal);
							if (compare == 0)
								return testIndex;

							return -1;
						}

						// The probe moves upward by half the gap still open below upperBound.
						testIndex = testIndex + ((upperBound - testIndex) / 2);
					}
				}
			}

			// Not found
			return -1;
		}

		private int GetInsertIndex(TreeNode obj)
		{
			try
			{
				if (obj == null)
					return int.MinValue;

				// We assume the list is sorted so that we can do a binary search.
				if (Children.Count == 0)
					return 0;
				
				if (Children.Count == 1)
					return Compare (obj, Children [0]);
				
				// So we have two or more items in the range, which we'll do a binary search
				// in which we start out looking in the middle.
				int testIndex = Children.Count / 2;
				int upperBound = Children.Count;
				
				while (testIndex >= 0 && testIndex < Children.Count)
				{
					int compare = Compare (obj, Children [testIndex]);
					// An equal name returns that child's index, so a duplicate is inserted before
					// the existing one rather than rejected.
					if (compare == 0)
					{
						// We've found it!
						return testIndex;
					}
					else if (compare < 0)
					{
						// We need to search the bottom half of the range, if any.
						upperBound = testIndex;
						if (testIndex == 0)
							return 0;
						
						if (testIndex == 1)
							testIndex = 0;
						else
							testIndex = testIndex / 2;
					}
					else
					{
						// Must include when obj == children[ Children.Count-1]!!!
						// Otherwise infinite loop!!

						// We need to search the top half if any.
						if (testIndex == Children.Count - 1)
							return int.MaxValue; // Highest insertion.
						
						if (upperBound - testIndex == 0)
							return testIndex + 1;
						
						if (upperBound - testIndex == 1)
						{
							compare = Compare (obj, Children [upperBound]);
							if (compare <= 0)
								return upperBound;
							
							return upperBound + 1;
						}
						
						// This moves halfway toward the current upper bound. For example,
						// testIndex 2 with upperBound 5 gives 3.
						testIndex = testIndex + ((upperBound - testIndex) / 2);
					}
				}
				
				// Not found. We don't have an upper limit but we do have a lower limit.
				return testIndex;
			}
			catch (Exception)
			{
				// Any failure during the search falls back to appending the node.
				return int.MaxValue;
			}
		}

		private int InsertItem(TreeNode obj, int index)
		{
			// Indexes below zero and past the end are clamped, so the sentinel values from
			// GetInsertIndex are always accepted.
			if (index <= 0)
			{
				index = 0;

				// First element
				Children.Insert (0, obj);
			}

			else if (index >= Children.Count)
			{
				// Last element
				Children.Add (obj);
				// Returns the real position of the appended node rather than the sentinel index.
				index = Children.IndexOf (obj);
			}

			else
			{
				// Somewhere in middle
				Children.Insert (index, obj);
			}

			return index;
		}

		/// <summary>
		/// Ordinal name order defines the sort that both binary searches rely on.
		/// </summary>
		public static int Compare(TreeNode t1, TreeNode t2)
		{
			int compare = string.Compare (t1.Name, t2.Name, StringComparison.Ordinal);
			return compare;
		}
	}
}
