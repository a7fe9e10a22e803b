using System.Collections;
using System.Collections.Generic;

namespace Bismuth.Framework.Composite
{
	/// <summary>
	/// The children of a node; adding sets the child's parent, removing clears it.
	/// </summary>
	public class NodeCollection : IEnumerable<INode>
	{
		private readonly INode _owner;
		private readonly List<INode> _nodes = new List<INode>();

		public NodeCollection(INode owner)
		{
			this._owner = owner;
		}

		public int Count { get { return this._nodes.Count; } }

		public INode this[int index] { get { return this._nodes[index]; } }

		public void Add(INode node)
		{
			if (node.Parent != null)
			{
				node.Parent.Children.Remove(node);
			}
			node.Parent = this._owner;
			this._nodes.Add(node);
		}

		public bool Remove(INode node)
		{
			if (this._nodes.Remove(node))
			{
				node.Parent = null;
				return true;
			}
			return false;
		}

		public void Clear()
		{
			foreach (INode node in this._nodes)
			{
				node.Parent = null;
			}
			this._nodes.Clear();
		}

		public IEnumerator<INode> GetEnumerator()
		{
			return this._nodes.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
