using System;

using Microsoft.Xna.Framework;

namespace Mortis.src
{
    static class Extensions
    {
        public static Vector2 ToVector(this Point point)
        {
            return new Vector2(point.X, point.Y);
        }

        /// <summary>
        /// How far rectangle a must move to stop overlapping b along each axis, signed toward the
        /// side of a's centre; zero when they do not overlap.
        /// </summary>
        public static Vector2 GetIntersectionDepth(this Rectangle a, Rectangle b)
        {
            float halfWidthA = a.Width / 2f, halfHeightA = a.Height / 2f;
            float halfWidthB = b.Width / 2f, halfHeightB = b.Height / 2f;
            float dx = (a.Left + halfWidthA) - (b.Left + halfWidthB);
            float dy = (a.Top + halfHeightA) - (b.Top + halfHeightB);
            float minX = halfWidthA + halfWidthB;
            float minY = halfHeightA + halfHeightB;

            if (Math.Abs(dx) >= minX || Math.Abs(dy) >= minY)
                return Vector2.Zero;

            return new Vector2(dx > 0 ? minX - dx : -minX - dx, dy > 0 ? minY - dy : -minY - dy);
        }
    }
}
