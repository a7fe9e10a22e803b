using System;
using Microsoft.Xna.Framework;

namespace Bismuth.Framework
{
	public struct Ray2
	{
		public Vector2 Position;
		public Vector2 Direction;

		public Ray2(Vector2 position, Vector2 direction)
		{
			this.Position = position;
			this.Direction = direction;
		}

		/// <summary>
		/// The distance along the ray, in units of Direction, to the first point on the circle, or
		/// null when the ray misses it. Zero when the ray starts inside.
		/// </summary>
		public float? Intersects(BoundingCircle circle)
		{
			Vector2 m = this.Position - circle.Center;
			float c = m.LengthSquared() - circle.Radius * circle.Radius;
			if (c <= 0)
			{
				return 0f;
			}
			float a = this.Direction.LengthSquared();
			float b = Vector2.Dot(m, this.Direction);
			if (a == 0 || b > 0)
			{
				return null;
			}
			float discriminant = b * b - a * c;
			if (discriminant < 0)
			{
				return null;
			}
			return (-b - (float)Math.Sqrt(discriminant)) / a;
		}
	}
}
