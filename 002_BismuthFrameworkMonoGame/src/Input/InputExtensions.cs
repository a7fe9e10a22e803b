using Microsoft.Xna.Framework.Input;

namespace Bismuth.Framework.Input
{
	public static class InputExtensions
	{
		public static bool IsButtonPressed(this MouseState mouseState, MouseButtons button)
		{
			switch (button)
			{
				case MouseButtons.Left:
					return mouseState.LeftButton == ButtonState.Pressed;
				case MouseButtons.Middle:
					return mouseState.MiddleButton == ButtonState.Pressed;
				case MouseButtons.Right:
					return mouseState.RightButton == ButtonState.Pressed;
				case MouseButtons.XButton1:
					return mouseState.XButton1 == ButtonState.Pressed;
				default:
					return mouseState.XButton2 == ButtonState.Pressed;
			}
		}

		/// <summary>
		/// Down in this newly read state and up in the last recorded input state (the game reads the
		/// keyboard before BismuthGame.Update records this frame's state).
		/// </summary>
		public static bool IsKeyPressedOnce(this KeyboardState keyboardState, Keys key)
		{
			return keyboardState.IsKeyDown(key) && !InputState.GetState().KeyboardState.IsKeyDown(key);
		}
	}
}
