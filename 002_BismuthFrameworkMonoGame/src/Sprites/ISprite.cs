namespace Bismuth.Framework.Sprites
{
	/// <summary>
	/// A node that draws itself with a sprite batch.
	/// </summary>
	public interface ISprite
	{
		void Draw(ISpriteBatch spriteBatch);
	}
}
