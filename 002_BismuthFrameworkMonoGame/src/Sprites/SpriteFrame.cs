using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Bismuth.Framework.Sprites
{
	/// <summary>
	/// A region of a texture with its origin: one frame of a sprite sheet.
	/// </summary>
	public class SpriteFrame
	{
		public string Name { get; set; }
		public Texture2D Texture { get; set; }
		public Rectangle Rectangle { get; set; }
		public Vector2 Origin { get; set; }
	}
}
