using Microsoft.Xna.Framework;

namespace Bismuth.Framework
{
	/// <summary>
	/// An axis aligned 2D box.
	/// </summary>
	public struct BoundingBox2
	{
		public Vector2 Min;
		public Vector2 Max;

		public BoundingBox2(float min, float max)
			: this(new Vector2(min), new Vector2(max))
		{
		}

		public BoundingBox2(float minX, float minY, float maxX, float maxY)
			: this(new Vector2(minX, minY), new Vector2(maxX, maxY))
		{
		}

		public BoundingBox2(Vector2 min, Vector2 max)
		{
			this.Min = min;
			this.Max = max;
		}

		public bool Contains(Vector2 point)
		{
			return point.X >= this.Min.X && point.X <= this.Max.X && point.Y >= this.Min.Y && point.Y <= this.Max.Y;
		}

		public BoundingBox2 Union(BoundingBox2 other)
		{
			return new BoundingBox2(Vector2.Min(this.Min, other.Min), Vector2.Max(this.Max, other.Max));
		}

		public BoundingBox2 Intersection(BoundingBox2 other)
		{
			return new BoundingBox2(Vector2.Max(this.Min, other.Min), Vector2.Min(this.Max, other.Max));
		}

		public Vector2 Center()
		{
			return (this.Min + this.Max) / 2f;
		}

		public Rectangle ToRectangle()
		{
			return new Rectangle((int)this.Min.X, (int)this.Min.Y, (int)(this.Max.X - this.Min.X), (int)(this.Max.Y - this.Min.Y));
		}

		public static BoundingBox2 operator +(BoundingBox2 box, Vector2 offset)
		{
			return new BoundingBox2(box.Min + offset, box.Max + offset);
		}

		public static BoundingBox2 operator +(Vector2 offset, BoundingBox2 box)
		{
			return box + offset;
		}
	}
}
