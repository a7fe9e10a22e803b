/*
 * A text node drawn horizontally aligned to its world position. Left alignment starts the text at
 * that point, Right makes it end there, and any other value centres it, all tinted by the world
 * opacity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Composite;

namespace WarCrawlers.Actors.Builder {
	public class TextArea : Node,ISprite, IGameReference {
		public MainGame Game { get; set; }
		public string Text { get; set; }
		public Color Color { get; set; }
		public SpriteFont Font { get; set; }
		public void Draw(ISpriteBatch spriteBatch) {
			// Null or empty text draws nothing, so Font is not read in that case; otherwise Game
			// must be set, because drawing goes through Game.SpriteBatch.
			if(!string.IsNullOrEmpty(Text)) {
				if (TextAdjustment == TextAdjustment.Left) {
					Game.SpriteBatch.DrawString(Font,Text,WorldPosition, Color*WorldOpacity,WorldRotation,Vector2.Zero,WorldScale,SpriteEffects.None,0.0f);
				} else if (TextAdjustment == TextAdjustment.Right) {
					// Example: a measured width of 100 draws from X-100 here, and the centred
					// branch draws from X-50.
					Vector2 size = Font.MeasureString(Text);
					Vector2 position = WorldPosition;
					position.X -= size.X;
					Game.SpriteBatch.DrawString(Font,Text,position, Color*WorldOpacity,WorldRotation,Vector2.Zero,WorldScale,SpriteEffects.None,0.0f);
				} else {
					Vector2 size = Font.MeasureString(Text);
					Vector2 position = WorldPosition;
					position.X -= size.X / 2.0f;
					Game.SpriteBatch.DrawString(Font,Text,position, Color*WorldOpacity,WorldRotation,Vector2.Zero,WorldScale,SpriteEffects.None,0.0f);
				}
			}
		}
		public TextAdjustment TextAdjustment { get; set; }
	}
	
}
