/*
 * Holds one player's input bindings, which are serialized to XML except for the vibrator. The
 * constructor creates empty bindings and sets the left stick for movement and the right stick for
 * rotation. Initialize splits the Action binding into 14 single-button actions by array position,
 * so callers can ask whether action i is held or which action is the first one held. Initialize
 * must run again after Action's arrays change, and it also passes PlayerIndex to the vibrator.
 */
namespace WarCrawlers.Input
{
    using System.Xml.Serialization;

    #region Using Directives

    using Bismuth.Framework;
    using Bismuth.Framework.Input;
    using Bismuth.Framework.Xml;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;

    #endregion

    public class PlayerInput
    {
        #region Fields

        /// <summary>
        /// Entry i holds the i-th element of each Action binding array. The length of 14 matches
        /// the button list in PlayerInputConfiguration.CreateDefault.
        /// </summary>
        private ActionInput[] _actions = new ActionInput[14];

        #endregion

        #region Constructors

        public PlayerInput()
        {
            this.Action = new ActionInput();
            this.Up = new ActionInput();
            this.Down = new ActionInput();
            this.Left = new ActionInput();
            this.Right = new ActionInput();
            this.RotateLeft = new ActionInput();
            this.RotateRight = new ActionInput();
            this.RotationThumbStick = ThumbStick.Right;
            this.MovementThumbStick = ThumbStick.Left;
            this.Vibrator = new GamePadVibrator();
        }

        #endregion

        public PlayerIndex PlayerIndex { get; set; }

        #region Public Properties

        public ActionInput Action { get; set; }

        public ActionInput Up { get; set; }

        public ActionInput Down { get; set; }

        public ActionInput Left { get; set; }

        public ActionInput Right { get; set; }

        public ActionInput RotateLeft { get; set; }

        public ActionInput RotateRight { get; set; }

        public ThumbStick MovementThumbStick { get; set; }

        public ThumbStick RotationThumbStick { get; set; }

        [XmlIgnore]
        public GamePadVibrator Vibrator { get; private set; }

        #endregion

        #region Public Methods

        public void Initialize()
        {
            for (int i = 0; i < _actions.Length; i++)
            {
                // For example, with keyboard keys {Q, Tab, D1, D2, D3, D4}, action 1 gets {Tab}.
                // Actions 6 to 13 get a null keyboard binding because that array has only six
                // keys.
                _actions[i] = new ActionInput()
                              {
                                  Keyboard = Get(this.Action.Keyboard, i),
                                  GamePad1 = Get(this.Action.GamePad1, i),
                                  GamePad2 = Get(this.Action.GamePad2, i),
                                  GamePad3 = Get(this.Action.GamePad3, i),
                                  GamePad4 = Get(this.Action.GamePad4, i)
                              };
            }

            this.Vibrator.PlayerIndex = PlayerIndex;
        }

        /// <summary>
        /// This wraps array[index] in a one-element array, or returns null when the array is null
        /// or too short.
        /// </summary>
        public T[] Get<T>(T[] array, int index)
        {
            if (array != null && array.Length > index)
            {
                return new[] { array[index] };
            }

            return null;
        }

        public bool IsActionPressed(int index)
        {
            // An index outside 0–13 throws IndexOutOfRangeException.
            return this._actions[index].IsPressed;
        }

        /// <summary>
        /// Returns the lowest held action index, or −1 if none is held.
        /// </summary>
        public int GetIndexOfPressedAction()
        {
            for (int i = 0; i < this._actions.Length; i++)
            {
                if (this._actions[i].IsPressed)
                {
                    return i;
                }
            }

            return -1;
        }

        #endregion
    }
}
