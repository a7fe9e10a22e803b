using Microsoft.Xna.Framework;
using Bismuth.Framework.Composite;

namespace Bismuth.Framework.Primitives
{
	/// <summary>
	/// A circle node, used as a collision zone and drawn only by debug views.
	/// </summary>
	public class CirclePrimitive : Node, IPrimitive
	{
		public CirclePrimitive()
		{
			this.Brush = new PrimitiveBrush { BorderColor = Color.Red, BorderThickness = 1f, FillColor = Color.Transparent };
		}

		public float Radius { get; set; }
		public PrimitiveBrush Brush { get; set; }

		public void Draw(PrimitiveBatch primitiveBatch)
		{
			primitiveBatch.DrawCircle(this.WorldPosition, this.Radius * this.WorldScale, this.Brush);
		}

		public override BoundingBox2 GetBounds()
		{
			return new BoundingBox2(-this.Radius, this.Radius);
		}

		protected override void CopyTo(INode node)
		{
			base.CopyTo(node);
			((CirclePrimitive)node).Radius = this.Radius;
			((CirclePrimitive)node).Brush = this.Brush;
		}
	}
}
