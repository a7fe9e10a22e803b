/*
 * Extension methods for GamePadState. They detect press edges against the previous frame's stored
 * input state, treat thumbstick directions as buttons past a 0.8 threshold, and return thumbstick
 * vectors with a radial dead zone and Y flipped.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Bismuth.Framework.Input;

namespace WarCrawlers.Input {
	public static class GamePadStateExtensions {
		private static float _deadZone = 0.8f; 
		public static bool IsAnyButtonPressed(this GamePadState gps) {
			return false;
		}
		
		/// <summary>
		/// True only on the frame the button goes down: it is down in this state but was up in the
		/// stored previous state for the same player. The caller should pass the current state of
		/// that player.
		/// </summary>
		public static bool IsButtonPressedOnce(this GamePadState gamePadState, PlayerIndex playerIndex, Buttons button) {
			InputState previous = InputState.GetPreviousState();
			if (gamePadState.IsButtonDown(button)) {
				return !GetStateFor(previous, playerIndex).IsButtonDown(button);
			} else {
				return false;
			}
		}
		/// <summary>
		/// Players One to Four map to the four stored pad states; any other index throws
		/// NotSupportedException.
		/// </summary>
		private static GamePadState GetStateFor(InputState inputState, PlayerIndex playerIndex) {
			if (playerIndex == PlayerIndex.One) {
				return inputState.GamePadState1;
			} else if (playerIndex == PlayerIndex.Two) {
				return inputState.GamePadState2;
			} else if (playerIndex == PlayerIndex.Three) {
				return inputState.GamePadState3;
			} else if (playerIndex == PlayerIndex.Four) {
				return inputState.GamePadState4;
			} else {
				throw new System.NotSupportedException();
			}
		}
		/// <summary>
		/// Stick directions count as pressed only beyond 0.8 on one axis. For example, Left.Y of
		/// 0.9 counts as LeftThumbstickUp, while 0.5 does not; all other buttons use the pad's own
		/// button state.
		/// </summary>
		public static bool IsButtonPressed(this GamePadState gamePadState, Buttons button) {
			switch (button) {
				case Buttons.LeftThumbstickUp:
					return gamePadState.ThumbSticks.Left.Y > _deadZone;
				case Buttons.LeftThumbstickDown:
					return gamePadState.ThumbSticks.Left.Y < -_deadZone;
				case Buttons.LeftThumbstickLeft:
					return gamePadState.ThumbSticks.Left.X < -_deadZone;
				case Buttons.LeftThumbstickRight:
					return gamePadState.ThumbSticks.Left.X > _deadZone;
				case Buttons.RightThumbstickUp:
					return gamePadState.ThumbSticks.Right.Y > _deadZone;
				case Buttons.RightThumbstickDown:
					return gamePadState.ThumbSticks.Right.Y < -_deadZone;
				case Buttons.RightThumbstickLeft:
					return gamePadState.ThumbSticks.Right.X < -_deadZone;
				case Buttons.RightThumbstickRight:
					return gamePadState.ThumbSticks.Right.X > _deadZone;
				default:
					return gamePadState.IsButtonDown(button);
			}
		}

		/// <summary>
		/// These overloads use a dead zone of 0.6, looser than the 0.8 used for stick-as-button
		/// checks.
		/// </summary>
		public static Vector2 GetLeftThumbStick(this GamePadState gamePadState) {
			return ApplyDeadZoneAndInvertY(gamePadState.ThumbSticks.Left, 0.6f);
		}

		public static Vector2 GetRightThumbStick(this GamePadState gamePadState) {
			return ApplyDeadZoneAndInvertY(gamePadState.ThumbSticks.Right, 0.6f);
		}

		public static Vector2 GetLeftThumbStick(this GamePadState gamePadState, float deadZone) {
			return ApplyDeadZoneAndInvertY(gamePadState.ThumbSticks.Left, deadZone);
		}

		public static Vector2 GetRightThumbStick(this GamePadState gamePadState, float deadZone) {
			return ApplyDeadZoneAndInvertY(gamePadState.ThumbSticks.Right, deadZone);
		}

		/// <summary>
		/// The check compares squared length with the squared dead zone, so no square root is
		/// taken. Example: (0.3, 0.4) has length 0.5 and returns zero with a zone of 0.6, while
		/// (0.6, 0.6) passes and returns (0.6, -0.6). Values that pass are not rescaled.
		/// </summary>
		private static Vector2 ApplyDeadZoneAndInvertY(Vector2 v, float deadZone) {
			if (v.LengthSquared() < deadZone * deadZone) {
				return Vector2.Zero;
			} else {
				v.Y = -v.Y;
				return v;
			}
		}

	}
}
