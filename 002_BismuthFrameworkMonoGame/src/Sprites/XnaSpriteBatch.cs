using Microsoft.Xna.Framework.Graphics;

namespace Bismuth.Framework.Sprites
{
	/// <summary>
	/// The XNA sprite batch seen as an <see cref="ISpriteBatch"/>.
	/// </summary>
	public class XnaSpriteBatch : SpriteBatch, ISpriteBatch
	{
		public XnaSpriteBatch(GraphicsDevice graphicsDevice)
			: base(graphicsDevice)
		{
		}
	}
}
