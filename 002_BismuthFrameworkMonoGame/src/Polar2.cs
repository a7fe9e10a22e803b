using System;
using Microsoft.Xna.Framework;

namespace Bismuth.Framework
{
	/// <summary>
	/// A 2D vector in polar form: length R, angle Theta in radians.
	/// </summary>
	public struct Polar2
	{
		public float R;
		public float Theta;

		public Polar2(float r, float theta)
		{
			this.R = r;
			this.Theta = theta;
		}

		public Vector2 ToVector2()
		{
			return new Vector2(this.R * (float)Math.Cos(this.Theta), this.R * (float)Math.Sin(this.Theta));
		}

		public static Polar2 CreateFromVector(Vector2 vector)
		{
			return new Polar2(vector.Length(), (float)Math.Atan2(vector.Y, vector.X));
		}
	}
}
