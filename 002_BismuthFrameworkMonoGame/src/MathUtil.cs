using Microsoft.Xna.Framework;

namespace Bismuth.Framework
{
	public static class MathUtil
	{
		/// <summary>
		/// The vector turned a quarter turn: (-y, x).
		/// </summary>
		public static Vector2 Skew(Vector2 v)
		{
			return new Vector2(-v.Y, v.X);
		}

		/// <summary>
		/// The z of the 3D cross product of two 2D vectors.
		/// </summary>
		public static float Cross(Vector2 a, Vector2 b)
		{
			return a.X * b.Y - a.Y * b.X;
		}
	}
}
