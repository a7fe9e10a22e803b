using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Scenes
{
	/// <summary>
	/// Holds the scenes by name and updates and draws the current one, or the running transition.
	/// </summary>
	public class SceneManager
	{
		private readonly Dictionary<string, Scene> _scenes = new Dictionary<string, Scene>();
		private ISceneTransition _transition;

		public Scene CurrentScene { get; private set; }

		public void AddScene(string name, Scene scene)
		{
			this._scenes.Add(name, scene);
		}

		public void RemoveScene(string name)
		{
			this._scenes.Remove(name);
		}

		public void ChangeScene(string name)
		{
			this._transition = null;
			this.CurrentScene = this._scenes[name];
		}

		public void ChangeScene(string name, ISceneTransition transition)
		{
			Scene next = this._scenes[name];
			transition.Begin(this.CurrentScene, next);
			this._transition = transition;
			this.CurrentScene = next;
		}

		public void Update(GameTime gameTime)
		{
			if (this._transition != null)
			{
				this._transition.Update(gameTime);
				if (this._transition.IsFinished)
				{
					this._transition = null;
				}
				return;
			}
			if (this.CurrentScene != null)
			{
				this.CurrentScene.Update(gameTime);
			}
		}

		public void Draw(GameTime gameTime)
		{
			if (this._transition != null)
			{
				this._transition.Draw(gameTime);
			}
			else if (this.CurrentScene != null)
			{
				this.CurrentScene.Draw(gameTime);
			}
		}
	}
}
