using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Bismuth.Framework.Primitives
{
	/// <summary>
	/// Draws filled and outlined rectangles and circles with a sprite batch between its Begin and
	/// End.
	/// </summary>
	public class PrimitiveBatch
	{
		private const int CircleSegments = 32;
		private readonly SpriteBatch _spriteBatch;
		private readonly Texture2D _pixel;

		public PrimitiveBatch(SpriteBatch spriteBatch)
		{
			this._spriteBatch = spriteBatch;
			this._pixel = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
			this._pixel.SetData(new[] { Color.White });
		}

		public void DrawRectangle(BoundingBox2 box, Vector2 offset, PrimitiveBrush brush)
		{
			box += offset;
			Rectangle rectangle = box.ToRectangle();
			if (brush.FillColor.A > 0)
			{
				this._spriteBatch.Draw(this._pixel, rectangle, brush.FillColor);
			}
			if (brush.BorderThickness > 0 && brush.BorderColor.A > 0)
			{
				float shift = this.GetShift(brush);
				Vector2 min = box.Min - new Vector2(shift), max = box.Max + new Vector2(shift);
				this.DrawLine(min, new Vector2(max.X, min.Y), brush);
				this.DrawLine(new Vector2(max.X, min.Y), max, brush);
				this.DrawLine(max, new Vector2(min.X, max.Y), brush);
				this.DrawLine(new Vector2(min.X, max.Y), min, brush);
			}
		}

		public void DrawCircle(Vector2 center, float radius, PrimitiveBrush brush)
		{
			if (brush.FillColor.A > 0)
			{
				for (float y = -radius; y <= radius; y++)
				{
					float half = (float)Math.Sqrt(radius * radius - y * y);
					this._spriteBatch.Draw(this._pixel, new Rectangle((int)(center.X - half), (int)(center.Y + y), (int)(2 * half), 1), brush.FillColor);
				}
			}
			if (brush.BorderThickness > 0 && brush.BorderColor.A > 0)
			{
				float r = radius + this.GetShift(brush);
				for (int i = 0; i < CircleSegments; i++)
				{
					float a = MathHelper.TwoPi * i / CircleSegments, b = MathHelper.TwoPi * (i + 1) / CircleSegments;
					this.DrawLine(center + r * new Vector2((float)Math.Cos(a), (float)Math.Sin(a)), center + r * new Vector2((float)Math.Cos(b), (float)Math.Sin(b)), brush);
				}
			}
		}

		private float GetShift(PrimitiveBrush brush)
		{
			switch (brush.BorderAlignment)
			{
				case BorderAlignment.Inside:
					return -brush.BorderThickness / 2;
				case BorderAlignment.Outside:
					return brush.BorderThickness / 2;
				default:
					return 0;
			}
		}

		private void DrawLine(Vector2 from, Vector2 to, PrimitiveBrush brush)
		{
			Vector2 d = to - from;
			this._spriteBatch.Draw(this._pixel, from, null, brush.BorderColor, (float)Math.Atan2(d.Y, d.X), new Vector2(0, 0.5f), new Vector2(d.Length(), brush.BorderThickness), SpriteEffects.None, 0);
		}
	}
}
