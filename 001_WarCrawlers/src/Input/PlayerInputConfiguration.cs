/*
 * Stores the bindings for four players in a static array. Load reads them from
 * Content\Input\PlayerInput.xml and initializes each player. Save writes Players back to that file
 * and initializes each player again, so edited bindings take effect. CreateDefault builds a
 * four-player setup in code without touching the file or Players.
 */
namespace WarCrawlers.Input
{
    #region Using Directives

    using Bismuth.Framework;
    using Bismuth.Framework.Input;
    using Bismuth.Framework.Xml;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;

    #endregion

public static class PlayerInputConfiguration
{
    #region Public Properties

    public static PlayerInput[] Players { get; set; }

    #endregion

    #region Public Methods

    public static void Load()
    {
        XmlSerializer<PlayerInput[]> serializer = new XmlSerializer<PlayerInput[]>();
         // Every entry returned must be non-null, because each one is initialized below.
         Players = serializer.Load(FileHelper.CleanPath(@"Content\Input\PlayerInput.xml"));
        for (int i = 0; i < Players.Length; i++)
        {
            Players[i].Initialize();
        }
    }

        public static void Save()
    {
        XmlSerializer<PlayerInput[]> serializer = new XmlSerializer<PlayerInput[]>();
        // Players must be assigned, by Load or from CreateDefault, before Save is called.
        serializer.Save(FileHelper.CleanPath(@"Content\Input\PlayerInput.xml"), Players);

        for (int i = 0; i < Players.Length; i++)
        {
            Players[i].Initialize();
        }
    }

        public static PlayerInput[] CreateDefault()
    {
        // The order of this list gives each button its action index in PlayerInput: A is action 0
        // and DPadRight is action 13.
        Buttons[] commonButtons = new Buttons[] { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.LeftShoulder, Buttons.RightShoulder, Buttons.LeftTrigger, Buttons.RightTrigger, Buttons.LeftStick, Buttons.RightStick, Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };
        PlayerInput[] playerInput = new PlayerInput[4];

        playerInput = new PlayerInput[4];
        playerInput[0] = new PlayerInput();
        playerInput[0].PlayerIndex = PlayerIndex.One;
        // Each player's Action uses only the gamepad field for its own number, so player one reads
        // GamePad1.
        playerInput[0].Action.GamePad1 = commonButtons;

        // Player 2  
        playerInput[1] = new PlayerInput();
        playerInput[1].PlayerIndex = PlayerIndex.Two;
        playerInput[1].Action.GamePad2 = commonButtons;

        // Player 3 ( Gamepad/Keyboard )  
        playerInput[2] = new PlayerInput();
        playerInput[2].PlayerIndex = PlayerIndex.Three;
        playerInput[2].Action.GamePad3 = commonButtons;
        // Only six keys are given, so on the keyboard only actions 0–5 exist. For example, Tab is
        // action 1, the same action as the B button.
        playerInput[2].Action.Keyboard = new Keys[] { Keys.Q, Keys.Tab, Keys.D1, Keys.D2, Keys.D3, Keys.D4 };

        playerInput[2].Up.Keyboard = new Keys[] { Keys.R };
        playerInput[2].Down.Keyboard = new Keys[] { Keys.F };
        playerInput[2].Left.Keyboard = new Keys[] { Keys.D };
        playerInput[2].Right.Keyboard = new Keys[] { Keys.G };
        playerInput[2].RotateLeft.Keyboard = new Keys[] { Keys.W };
        playerInput[2].RotateRight.Keyboard = new Keys[] { Keys.E };

        // Player 4 ( Gamepad/Keyboard )
        playerInput[3] = new PlayerInput();
        playerInput[3].PlayerIndex = PlayerIndex.Four;
        playerInput[3].Action.GamePad4 = commonButtons;
        playerInput[3].Action.Keyboard = new Keys[] { Keys.M, Keys.N, Keys.H, Keys.J, Keys.K, Keys.L };
        playerInput[3].Up.Keyboard = new Keys[] { Keys.Up };
        playerInput[3].Down.Keyboard = new Keys[] { Keys.Down };
        playerInput[3].Left.Keyboard = new Keys[] { Keys.Left };
        playerInput[3].Right.Keyboard = new Keys[] { Keys.Right };
        playerInput[3].RotateLeft.Keyboard = new Keys[] { Keys.OemComma };
        playerInput[3].RotateRight.Keyboard = new Keys[] { Keys.OemPeriod };

        return playerInput;
    }

    #endregion
}
}
