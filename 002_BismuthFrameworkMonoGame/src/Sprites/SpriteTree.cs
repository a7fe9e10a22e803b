using Bismuth.Framework.Composite;

namespace Bismuth.Framework.Sprites
{
	public static class SpriteTree
	{
		/// <summary>
		/// Draws the visible sprites of the tree in tree order; an invisible node hides its subtree.
		/// </summary>
		public static void Draw(INode node, ISpriteBatch spriteBatch)
		{
			if (!node.IsVisible)
			{
				return;
			}
			var sprite = node as ISprite;
			if (sprite != null)
			{
				sprite.Draw(spriteBatch);
			}
			for (int i = 0; i < node.Children.Count; i++)
			{
				Draw(node.Children[i], spriteBatch);
			}
		}
	}
}
