using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Composite
{
	/// <summary>
	/// A node of a scene graph: local values relative to its parent, and world values computed by
	/// <see cref="UpdateWorldValues"/>.
	/// </summary>
	public interface INode
	{
		string Name { get; set; }
		INode Parent { get; set; }
		NodeCollection Children { get; }

		Vector2 Position { get; set; }
		float Rotation { get; set; }
		float Scale { get; set; }
		float ScaleX { get; set; }
		float ScaleY { get; set; }
		bool FlipX { get; set; }
		bool FlipY { get; set; }
		float Opacity { get; set; }
		bool IsVisible { get; set; }

		Vector2 WorldPosition { get; }
		float WorldRotation { get; }
		float WorldScale { get; }
		float WorldOpacity { get; }
		Matrix WorldTransform { get; }

		/// <summary>
		/// Updates this node and its subtree.
		/// </summary>
		void Update(GameTime gameTime);

		/// <summary>
		/// Computes the world values of this node from its parent's, then of its subtree.
		/// </summary>
		void UpdateWorldValues();

		INode Clone();
		bool HitTest(Vector2 position);
		BoundingBox2 GetBounds();
		BoundingBox2 GetWorldBounds();
	}
}
