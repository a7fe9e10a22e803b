using System;
using Microsoft.Xna.Framework;

namespace Bismuth.Framework
{
	public static class RandomHelper
	{
		private static readonly Random Random = new Random();

		/// <summary>
		/// A number from min (inclusive) to max (exclusive).
		/// </summary>
		public static int Next(int min, int max)
		{
			return Random.Next(min, max);
		}

		public static float Next(float min, float max)
		{
			return min + (float)Random.NextDouble() * (max - min);
		}

		public static Vector2 Next(Vector2 min, Vector2 max)
		{
			return new Vector2(Next(min.X, max.X), Next(min.Y, max.Y));
		}
	}
}
