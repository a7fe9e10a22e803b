using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Composite
{
	/// <summary>
	/// Operations over a node and its subtree; searches go in tree order (a node before its
	/// children, children in order).
	/// </summary>
	public static class NodeTree
	{
		public static INode Find(INode node, string name)
		{
			return Find<INode>(node, name);
		}

		public static T Find<T>(INode node, string name) where T : class
		{
			if (node.Name == name && node is T)
			{
				return (T)node;
			}
			for (int i = 0; i < node.Children.Count; i++)
			{
				T found = Find<T>(node.Children[i], name);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public static T Find<T>(INode node) where T : class
		{
			if (node is T)
			{
				return (T)node;
			}
			for (int i = 0; i < node.Children.Count; i++)
			{
				T found = Find<T>(node.Children[i]);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public static void FindAll<T>(INode node, List<T> list) where T : class
		{
			if (node is T)
			{
				list.Add((T)node);
			}
			for (int i = 0; i < node.Children.Count; i++)
			{
				FindAll(node.Children[i], list);
			}
		}

		public static void FindAll(INode node, string name, List<INode> list)
		{
			if (node.Name == name)
			{
				list.Add(node);
			}
			for (int i = 0; i < node.Children.Count; i++)
			{
				FindAll(node.Children[i], name, list);
			}
		}

		public static void Update(INode node, GameTime gameTime)
		{
			node.Update(gameTime);
		}

		public static void UpdateWorldValues(INode node)
		{
			node.UpdateWorldValues();
		}

		public static INode GetRoot(INode node)
		{
			while (node.Parent != null)
			{
				node = node.Parent;
			}
			return node;
		}

		/// <summary>
		/// The world transform computed from the local values up the parent chain, without
		/// needing <see cref="UpdateWorldValues"/> first.
		/// </summary>
		public static Matrix GetWorldTransform(INode node)
		{
			Matrix transform = GetLocalTransform(node);
			for (INode parent = node.Parent; parent != null; parent = parent.Parent)
			{
				transform *= GetLocalTransform(parent);
			}
			return transform;
		}

		public static Vector2 GetWorldPosition(INode node)
		{
			Matrix transform = GetWorldTransform(node);
			return new Vector2(transform.M41, transform.M42);
		}

		public static float GetWorldRotation(INode node)
		{
			float rotation = 0f;
			for (; node != null; node = node.Parent)
			{
				rotation += node.Rotation;
			}
			return rotation;
		}

		public static T Clone<T>(T node) where T : INode
		{
			return (T)node.Clone();
		}

		private static Matrix GetLocalTransform(INode node)
		{
			return Matrix.CreateScale(node.FlipX ? -node.ScaleX : node.ScaleX, node.FlipY ? -node.ScaleY : node.ScaleY, 1f)
				* Matrix.CreateRotationZ(node.Rotation)
				* Matrix.CreateTranslation(node.Position.X, node.Position.Y, 0f);
		}
	}
}
