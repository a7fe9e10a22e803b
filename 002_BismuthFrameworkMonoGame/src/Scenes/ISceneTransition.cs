using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Scenes
{
	/// <summary>
	/// Draws the way from one scene to the next; no scene updates until it is finished.
	/// </summary>
	public interface ISceneTransition
	{
		bool IsFinished { get; }
		void Begin(Scene currentScene, Scene nextScene);
		void Update(GameTime gameTime);
		void Draw(GameTime gameTime);
	}
}
