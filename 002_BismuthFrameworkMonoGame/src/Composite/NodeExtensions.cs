using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Composite
{
	public static class NodeExtensions
	{
		public static void FindAll<T>(this INode node, List<T> list) where T : class
		{
			NodeTree.FindAll(node, list);
		}

		public static void FindAll(this INode node, string name, List<INode> list)
		{
			NodeTree.FindAll(node, name, list);
		}

		public static Vector2 GetWorldPosition(this INode node)
		{
			return NodeTree.GetWorldPosition(node);
		}

		public static Matrix GetWorldTransform(this INode node)
		{
			return NodeTree.GetWorldTransform(node);
		}

		public static T Clone<T>(this T node) where T : INode
		{
			return NodeTree.Clone(node);
		}
	}
}
