using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Content;
using Bismuth.Framework.Input;
using Bismuth.Framework.Scenes;
using Bismuth.Framework.Sprites;

namespace Bismuth.Framework
{
	/// <summary>
	/// The base game: owns the graphics device manager, the resolution manager, the content manager
	/// that reads the Bismuth content files, one sprite batch and the scene manager.
	/// </summary>
	public class BismuthGame : Game
	{
		public BismuthGame()
		{
			this.Graphics = new GraphicsDeviceManager(this);
			this.Content.RootDirectory = "Content";
			this.ResolutionManager = new ResolutionManager(this.Graphics);
			this.SceneManager = new SceneManager();
		}

		public GraphicsDeviceManager Graphics { get; private set; }
		public ResolutionManager ResolutionManager { get; private set; }
		public SceneManager SceneManager { get; private set; }
		public BismuthContentManager ContentManager { get; private set; }

		/// <summary>
		/// The sprite batch; the same object as <see cref="XnaSpriteBatch"/>, so both can be used
		/// between one Begin and End.
		/// </summary>
		public SpriteBatch SpriteBatch { get; private set; }
		public XnaSpriteBatch XnaSpriteBatch { get; private set; }

		protected override void LoadContent()
		{
			this.ContentManager = new BismuthContentManager(this.Services, this.Content.RootDirectory);
			this.XnaSpriteBatch = new XnaSpriteBatch(this.GraphicsDevice);
			this.SpriteBatch = this.XnaSpriteBatch;
			base.LoadContent();
		}

		protected override void Update(GameTime gameTime)
		{
			InputState.Update();
			this.SceneManager.Update(gameTime);
			base.Update(gameTime);
		}

		protected override void Draw(GameTime gameTime)
		{
			// The whole back buffer is cleared (the letterbox bars), then the scenes draw into the display viewport.
			PresentationParameters parameters = this.GraphicsDevice.PresentationParameters;
			this.GraphicsDevice.Viewport = new Viewport(0, 0, parameters.BackBufferWidth, parameters.BackBufferHeight);
			this.GraphicsDevice.Clear(Color.Black);
			this.GraphicsDevice.Viewport = this.ResolutionManager.DisplayViewport;
			this.SceneManager.Draw(gameTime);
			base.Draw(gameTime);
		}
	}
}
