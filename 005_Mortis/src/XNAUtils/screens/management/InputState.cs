using Microsoft.Xna.Framework.Input;

namespace XNAUtils.screens.management
{
    /// <summary>
    /// Keeps the current and previous keyboard states, so a screen can tell a new key press from
    /// a held key.
    /// </summary>
    public class InputState
    {
        public KeyboardState CurrentKeyboardState;
        public KeyboardState LastKeyboardState;

        public void Update()
        {
            LastKeyboardState = CurrentKeyboardState;
            CurrentKeyboardState = Keyboard.GetState();
        }

        public bool IsNewKeyPress(Keys key)
        {
            return CurrentKeyboardState.IsKeyDown(key) && LastKeyboardState.IsKeyUp(key);
        }
    }
}
