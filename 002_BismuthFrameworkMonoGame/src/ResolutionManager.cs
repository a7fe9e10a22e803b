using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Bismuth.Framework
{
	/// <summary>
	/// Keeps a fixed virtual resolution and scales it into the display (back buffer) resolution,
	/// letterboxed to keep the aspect ratio.
	/// </summary>
	public class ResolutionManager
	{
		private readonly GraphicsDeviceManager _graphics;
		private int _width = 1280;
		private int _height = 720;
		private bool _isFullScreen;
		private int _virtualWidth = 1280;
		private int _virtualHeight = 720;

		public ResolutionManager(GraphicsDeviceManager graphics)
		{
			this._graphics = graphics;
		}

		public Matrix TransformMatrix { get; private set; }
		public Viewport DisplayViewport { get; private set; }

		public void SetDisplayResolution(int width, int height, bool isFullScreen)
		{
			this._width = width;
			this._height = height;
			this._isFullScreen = isFullScreen;
		}

		public void SetVirtualResolution(int width, int height)
		{
			this._virtualWidth = width;
			this._virtualHeight = height;
		}

		public void ApplyChanges()
		{
			this._graphics.PreferredBackBufferWidth = this._width;
			this._graphics.PreferredBackBufferHeight = this._height;
			this._graphics.IsFullScreen = this._isFullScreen;
			this._graphics.ApplyChanges();

			float scale = System.Math.Min((float)this._width / this._virtualWidth, (float)this._height / this._virtualHeight);
			int width = (int)(this._virtualWidth * scale);
			int height = (int)(this._virtualHeight * scale);
			this.DisplayViewport = new Viewport((this._width - width) / 2, (this._height - height) / 2, width, height);
			// The letterbox offset is the viewport's (BismuthGame.Draw sets it); the matrix holds the scale alone.
			this.TransformMatrix = Matrix.CreateScale(scale, scale, 1f);
		}
	}
}
