using System;
using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Composite
{
	public class Node : INode
	{
		public Node()
		{
			this.Children = new NodeCollection(this);
			this.ScaleX = 1f;
			this.ScaleY = 1f;
			this.Opacity = 1f;
			this.IsVisible = true;
			this.WorldScale = 1f;
			this.WorldOpacity = 1f;
			this.WorldTransform = Matrix.Identity;
		}

		public string Name { get; set; }
		public INode Parent { get; set; }
		public NodeCollection Children { get; private set; }

		public Vector2 Position { get; set; }
		public float Rotation { get; set; }
		public float Scale
		{
			get { return this.ScaleX; }
			set { this.ScaleX = value; this.ScaleY = value; }
		}
		public float ScaleX { get; set; }
		public float ScaleY { get; set; }
		public bool FlipX { get; set; }
		public bool FlipY { get; set; }
		public float Opacity { get; set; }
		public bool IsVisible { get; set; }

		public Vector2 WorldPosition { get; private set; }
		public float WorldRotation { get; private set; }
		public float WorldScale { get; private set; }
		public float WorldOpacity { get; private set; }
		public Matrix WorldTransform { get; private set; }

		/// <summary>
		/// The transform from this node's space into its parent's.
		/// </summary>
		private Matrix LocalTransform
		{
			get
			{
				return Matrix.CreateScale(this.FlipX ? -this.ScaleX : this.ScaleX, this.FlipY ? -this.ScaleY : this.ScaleY, 1f)
					* Matrix.CreateRotationZ(this.Rotation)
					* Matrix.CreateTranslation(this.Position.X, this.Position.Y, 0f);
			}
		}

		/// <summary>
		/// The node's own update; the subtree is walked by <see cref="INode.Update"/>.
		/// </summary>
		public virtual void Update(GameTime gameTime)
		{
		}

		/// <summary>
		/// Updates this node, then its subtree.
		/// </summary>
		void INode.Update(GameTime gameTime)
		{
			this.Update(gameTime);
			for (int i = 0; i < this.Children.Count; i++)
			{
				this.Children[i].Update(gameTime);
			}
		}

		public virtual void UpdateWorldValues()
		{
			INode parent = this.Parent;
			if (parent == null)
			{
				this.WorldTransform = this.LocalTransform;
				this.WorldRotation = this.Rotation;
				this.WorldScale = this.Scale;
				this.WorldOpacity = this.Opacity;
			}
			else
			{
				this.WorldTransform = this.LocalTransform * parent.WorldTransform;
				this.WorldRotation = parent.WorldRotation + this.Rotation;
				this.WorldScale = parent.WorldScale * this.Scale;
				this.WorldOpacity = parent.WorldOpacity * this.Opacity;
			}
			this.WorldPosition = new Vector2(this.WorldTransform.M41, this.WorldTransform.M42);

			for (int i = 0; i < this.Children.Count; i++)
			{
				this.Children[i].UpdateWorldValues();
			}
		}

		public virtual BoundingBox2 GetBounds()
		{
			return new BoundingBox2(Vector2.Zero, Vector2.Zero);
		}

		/// <summary>
		/// The local bounds scaled and moved to the world position (rotation is not applied).
		/// </summary>
		public virtual BoundingBox2 GetWorldBounds()
		{
			BoundingBox2 bounds = this.GetBounds();
			return new BoundingBox2(bounds.Min * this.WorldScale, bounds.Max * this.WorldScale) + this.WorldPosition;
		}

		public virtual bool HitTest(Vector2 position)
		{
			return this.GetWorldBounds().Contains(position);
		}

		/// <summary>
		/// A deep copy of this node and its subtree, of the same class.
		/// </summary>
		public virtual INode Clone()
		{
			var node = (INode)Activator.CreateInstance(this.GetType(), true);
			this.CopyTo(node);
			return node;
		}

		/// <summary>
		/// Copies the members of this node, and clones of its children, to the target node.
		/// </summary>
		protected virtual void CopyTo(INode node)
		{
			node.Name = this.Name;
			node.Position = this.Position;
			node.Rotation = this.Rotation;
			node.ScaleX = this.ScaleX;
			node.ScaleY = this.ScaleY;
			node.FlipX = this.FlipX;
			node.FlipY = this.FlipY;
			node.Opacity = this.Opacity;
			node.IsVisible = this.IsVisible;
			node.Children.Clear();
			for (int i = 0; i < this.Children.Count; i++)
			{
				node.Children.Add(this.Children[i].Clone());
			}
		}
	}
}
