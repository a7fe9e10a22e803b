namespace WarCrawlers.Input
{
    #region Using Directives

    using System;
    using System.Linq;
    using System.Xml.Serialization;
    using Bismuth.Framework;
    using Bismuth.Framework.Input;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;

    #endregion

    /// <summary>
    /// Keyboard, GamePad and Mouse buttons defining an action.
    /// </summary>
    public class ActionInput
    {
        #region Constructors and Destructors

        public ActionInput()
        {
        }

        public ActionInput(params Keys[] keyboard)
        {
            this.Keyboard = keyboard;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the keyboard keys for this action.
        /// </summary>
        public Keys[] Keyboard { get; set; }

        /// <summary>
        /// Gets or sets the gamepad 1 buttons for this action.
        /// </summary>
        public Buttons[] GamePad1 { get; set; }

        /// <summary>
        /// Gets or sets the gamepad 2 buttons for this action.
        /// </summary>
        public Buttons[] GamePad2 { get; set; }

        /// <summary>
        /// Gets or sets the gamepad 3 buttons for this action.
        /// </summary>
        public Buttons[] GamePad3 { get; set; }

        /// <summary>
        /// Gets or sets the gamepad 4 buttons for this action.
        /// </summary>
        public Buttons[] GamePad4 { get; set; }

        public MouseButtons[] Mouse { get; set; }

        #endregion

        public Buttons[] GetGamePad(PlayerIndex playerIndex)
        {
            switch (playerIndex)
            {
                case PlayerIndex.One:
                    return this.GamePad1;
                case PlayerIndex.Two:
                    return this.GamePad2;
                case PlayerIndex.Three:
                    return this.GamePad3;
                case PlayerIndex.Four:
                    return this.GamePad4;
                default:
                    throw new Exception("Unexpected player index.");
            }
        }

        public void SetGamePad(PlayerIndex playerIndex, Buttons[] buttons)
        {
            switch (playerIndex)
            {
                case PlayerIndex.One:
                    this.GamePad1 = buttons;
                    break;
                case PlayerIndex.Two:
                    this.GamePad2 = buttons;
                    break;
                case PlayerIndex.Three:
                    this.GamePad3 = buttons;
                    break;
                case PlayerIndex.Four:
                    this.GamePad4 = buttons;
                    break;
                default:
                    throw new Exception("Unexpected player index.");
            }
        }

        #region Public Methods and Operators

        /// <summary>
        /// Gets a value indicating whether this action is pressed.
        /// </summary>
        [XmlIgnore]
        public bool IsPressed
        {
            get
            {
                return this.IsAnyPressed(InputState.GetState());
            }
        }

        /// <summary>
        /// Gets a value indicating whether this action is pressed once.
        /// </summary>
        [XmlIgnore]
        public bool IsPressedOnce
        {
            get
            {
                return this.IsAnyPressed(InputState.GetState()) && !this.IsAnyPressed(InputState.GetPreviousState());
            }
        }

        private bool IsAnyPressed(InputState inputState)
        {
            return
                (this.Keyboard != null && this.Keyboard.Any(k => inputState.KeyboardState.IsKeyDown(k))) ||
                (this.GamePad1 != null && this.GamePad1.Any(b => inputState.GamePadState1.IsButtonPressed(b))) ||
                (this.GamePad2 != null && this.GamePad2.Any(b => inputState.GamePadState2.IsButtonPressed(b))) ||
                (this.GamePad3 != null && this.GamePad3.Any(b => inputState.GamePadState3.IsButtonPressed(b))) ||
                (this.GamePad4 != null && this.GamePad4.Any(b => inputState.GamePadState4.IsButtonPressed(b))) ||
                (this.Mouse != null && this.Mouse.Any(m => inputState.MouseState.IsButtonPressed(m)));
        }

        #endregion
    }
}
