using Bismuth.Framework.Input;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Bismuth.Tests
{
	public class InputTests
	{
		private static InputState Keyboard(params Keys[] keys)
		{
			return new InputState(new KeyboardState(keys), new MouseState(), new GamePadState(), new GamePadState(), new GamePadState(), new GamePadState());
		}

		[Fact]
		public void AKeyHeldOverSeveralFramesIsPressedOnceOnly()
		{
			InputState.Update(Keyboard());
			var held = new KeyboardState(Keys.LeftAlt, Keys.Enter);

			Assert.True(held.IsKeyPressedOnce(Keys.Enter));
			InputState.Update(Keyboard(Keys.LeftAlt, Keys.Enter));
			Assert.False(held.IsKeyPressedOnce(Keys.Enter));
			InputState.Update(Keyboard(Keys.LeftAlt, Keys.Enter));
			Assert.False(held.IsKeyPressedOnce(Keys.Enter));
			Assert.True(InputState.GetPreviousState().KeyboardState.IsKeyDown(Keys.Enter));

			InputState.Update(Keyboard());
			Assert.True(held.IsKeyPressedOnce(Keys.Enter));
		}
	}
}
