/*
 * Shows a full-screen credits texture with the game version in the lower left. Any keyboard key,
 * or a new press of any of the first four players' Action inputs, returns to the title scene with
 * a fade. LoadContent must run before Draw.
 */
namespace WarCrawlers.Scenes
{
    #region Using Directives

    using Bismuth.Framework;
    using Bismuth.Framework.Scenes;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    using WarCrawlers.Input;
    using WarCrawlers.SceneTransitions;

    #endregion

    public class CreditsScene : Scene
    {
        #region Properties

        public Texture2D Texture;
        public MainGame Game;

        #endregion

        public CreditsScene(MainGame game)
        {
            this.Game = game;
        }

        public override void LoadContent()
        {
            this.Texture = ((ContentManager)this.Game.ContentManager).Load<Texture2D>("Textures/Credits");
        }

        public override void Update(GameTime gameTime)
        {
            // The keyboard test counts any key held down, while the players' Actions count only
            // presses that are new since the previous input state.
            // PlayerInputConfiguration.Players needs at least four entries.
            if (Keyboard.GetState().GetPressedKeys().Length > 0 ||
                    PlayerInputConfiguration.Players[0].Action.IsPressedOnce ||
                    PlayerInputConfiguration.Players[1].Action.IsPressedOnce ||
                    PlayerInputConfiguration.Players[2].Action.IsPressedOnce ||
                    PlayerInputConfiguration.Players[3].Action.IsPressedOnce)
            {
                Game.SceneManager.ChangeScene("TitleScene", new FadeSceneTransition(this.Game));
            }
        }


        public override void Draw(GameTime gameTime)
        {
            Game.GraphicsDevice.Clear(Color.Black);

            // The null arguments keep the sprite batch's default states, and the resolution
            // manager's matrix scales drawing from the fixed coordinates used below.
            Game.SpriteBatch.Begin(
                SpriteSortMode.Immediate,
                null,
                null,
                null,
                null,
                null,
                Game.ResolutionManager.TransformMatrix);

            Game.SpriteBatch.Draw(this.Texture, Vector2.Zero, Color.White);
            Game.SpriteBatch.DrawString(Game.Font, Game.Version, new Vector2(10,688), Color.White);
            Game.SpriteBatch.End();
        }
    }
}
