using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Composite;

namespace Bismuth.Framework.Sprites
{
	/// <summary>
	/// A node drawing a texture (or a region of it) at its world position, rotation, scale and
	/// opacity.
	/// </summary>
	public class Sprite : Node, ISprite
	{
		public Sprite()
		{
			this.Color = Color.White;
		}

		public Texture2D Texture { get; set; }

		/// <summary>
		/// The source region; empty means the whole texture.
		/// </summary>
		public Rectangle Rectangle { get; set; }
		public Vector2 Origin { get; set; }
		public Color Color { get; set; }

		public virtual void Draw(ISpriteBatch spriteBatch)
		{
			if (this.Texture == null)
			{
				return;
			}
			Rectangle? source = this.Rectangle.IsEmpty ? (Rectangle?)null : this.Rectangle;
			float scale = this.WorldScale / (this.Scale == 0 ? 1f : this.Scale);
			SpriteEffects effects = (this.FlipX ? SpriteEffects.FlipHorizontally : SpriteEffects.None) | (this.FlipY ? SpriteEffects.FlipVertically : SpriteEffects.None);
			spriteBatch.Draw(this.Texture, this.WorldPosition, source, this.Color * this.WorldOpacity, this.WorldRotation, this.Origin, new Vector2(this.ScaleX * scale, this.ScaleY * scale), effects, 0f);
		}

		protected override void CopyTo(INode node)
		{
			base.CopyTo(node);
			var sprite = (Sprite)node;
			sprite.Texture = this.Texture;
			sprite.Rectangle = this.Rectangle;
			sprite.Origin = this.Origin;
			sprite.Color = this.Color;
		}
	}
}
