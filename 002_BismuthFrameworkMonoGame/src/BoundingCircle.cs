using Microsoft.Xna.Framework;

namespace Bismuth.Framework
{
	public struct BoundingCircle
	{
		public Vector2 Center;
		public float Radius;

		public BoundingCircle(Vector2 center, float radius)
		{
			this.Center = center;
			this.Radius = radius;
		}
	}
}
