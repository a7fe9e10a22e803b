using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Bismuth.Framework.Input
{
	/// <summary>
	/// The state of every input device for one frame; the game advances it once per update.
	/// </summary>
	public class InputState
	{
		private static InputState _current = new InputState();
		private static InputState _previous = new InputState();

		public InputState()
		{
		}

		public InputState(KeyboardState keyboardState, MouseState mouseState, GamePadState gamePadState1, GamePadState gamePadState2, GamePadState gamePadState3, GamePadState gamePadState4)
		{
			this.KeyboardState = keyboardState;
			this.MouseState = mouseState;
			this.GamePadState1 = gamePadState1;
			this.GamePadState2 = gamePadState2;
			this.GamePadState3 = gamePadState3;
			this.GamePadState4 = gamePadState4;
		}

		public KeyboardState KeyboardState { get; private set; }
		public MouseState MouseState { get; private set; }
		public GamePadState GamePadState1 { get; private set; }
		public GamePadState GamePadState2 { get; private set; }
		public GamePadState GamePadState3 { get; private set; }
		public GamePadState GamePadState4 { get; private set; }

		public static InputState GetState()
		{
			return _current;
		}

		public static InputState GetPreviousState()
		{
			return _previous;
		}

		/// <summary>
		/// Reads the devices: this frame's state becomes the previous one.
		/// </summary>
		public static void Update()
		{
			Update(new InputState(
				Keyboard.GetState(),
				Mouse.GetState(),
				GamePad.GetState(PlayerIndex.One),
				GamePad.GetState(PlayerIndex.Two),
				GamePad.GetState(PlayerIndex.Three),
				GamePad.GetState(PlayerIndex.Four)));
		}

		/// <summary>
		/// Makes the given state the current one.
		/// </summary>
		public static void Update(InputState state)
		{
			_previous = _current;
			_current = state;
		}
	}
}
