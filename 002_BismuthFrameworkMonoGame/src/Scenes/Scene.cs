using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Scenes
{
	public abstract class Scene
	{
		public virtual void LoadContent()
		{
		}

		public virtual void Update(GameTime gameTime)
		{
		}

		public virtual void Draw(GameTime gameTime)
		{
		}
	}
}
