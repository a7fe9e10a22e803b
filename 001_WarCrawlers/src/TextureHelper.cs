/*
 * Keeps a shared 1×1 white texture and swaps textures across a node tree. WhitePixel stays null
 * until Initialize runs, and later calls keep the first texture. ReplaceTexture walks the node and
 * all its descendants, and replaces a sprite's texture only when it is the same object as a.
 */
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Sprites;

namespace WarCrawlers
{
	public class TextureHelper
	{
		private static Texture2D _whitePixel;

		public static Texture2D WhitePixel
		{
			get
			{
				return _whitePixel; 
			}
		}

        public static void Initialize(GraphicsDevice graphicsDevice)
        {
            if (TextureHelper._whitePixel == null)
            {
				TextureHelper._whitePixel = new Texture2D(graphicsDevice, 1, 1);
				TextureHelper._whitePixel.SetData<Microsoft.Xna.Framework.Color>(new Microsoft.Xna.Framework.Color[] {Microsoft.Xna.Framework.Color.White});
            }
        }

        public static void ReplaceTexture(INode node, Texture2D a, Texture2D b)
        {
            Sprite spriteNode = node as Sprite;
			
			if (spriteNode != null && spriteNode.Texture == a)
			{
				spriteNode.Texture = b;
			}
			
			for (int i = 0; i < node.Children.Count; i++)
			{
				TextureHelper.ReplaceTexture(node.Children[i], a, b);
			}
        }
	}
}
