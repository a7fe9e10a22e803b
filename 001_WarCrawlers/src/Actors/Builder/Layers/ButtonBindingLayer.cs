/*
 * Builder overlay for one crawler. It draws a button icon over each module that shows a key
 * binding and outlines the module under the mouse. While a module's bound action is held, it swaps
 * that module to a green-glow texture sheet. Game, Crawler and PlayerInput must be set and
 * Initialize called before Update or Draw, because both read the loaded sheets and the crawler's
 * modules.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using WarCrawlers.Input;
using WarCrawlers.Actors.Weapons;

using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Sprites;

namespace WarCrawlers.Actors.Builder.Layers
{
    public class ButtonBindingLayer : Node, ISprite
    {
        public MainGame Game { get; set; }
        public WarCrawler Crawler { get; set; }
        public PlayerInput PlayerInput { get; set; }
        /// <summary>
        /// The module under the mouse; while this is null no outline is drawn.
        /// </summary>
        public Module MouseOver { get; set; }
        /// <summary>
        /// When false, Update returns every module to the plain weapons texture.
        /// </summary>
        public bool AllowGlow { get; set; }
        public bool IsControllerConnected { get; set; }

        private Sprite _outlineSprite = new Sprite();

        private SpriteFrame[] _frames;
        private SpriteFrame[] _outlines;
        private Texture2D _weapons;
        private Texture2D _weaponsGreenGlow;

        public ButtonBindingLayer()
        {
        }

        public void Initialize()
        {
            _frames = Game.ContentManager.Load<SpriteFrame[]>("SpriteSheets/XboxButtons");
            _outlines = Game.ContentManager.Load<SpriteFrame[]>("SpriteSheets/Outlines");
            _weapons = Game.ContentManager.Load<Texture2D>("Textures/Weapons");
            _weaponsGreenGlow = Game.ContentManager.Load<Texture2D>("Textures/WeaponsGreenGlow");
        
            // The outline sprite keeps the texture of the first outline frame, so every outline
            // rectangle chosen later is read from that same texture; the yellow tint is set once
            // here.
            _outlineSprite.Texture = _outlines[0].Texture;
            _outlineSprite.Color = new Color(255, 222, 0);
        }

        /// <summary>
        /// Maps the hovered module's type to a frame of the outline sheet; the first matching type
        /// test wins, and a module of none of these types gets null.
        /// </summary>
        private SpriteFrame GetOutline()
        {
            if (MouseOver is PixiGun)
            {
                return _outlines[0];
            }
            if (MouseOver is TheWeasel)
            {
                return _outlines[1];
            }
            if (MouseOver is ThunderJack)
            {
                return _outlines[2];
            }
            if (MouseOver is MetalSpitter)
            {
                return _outlines[3];
            }
            if (MouseOver is Minigun)
            {
                return _outlines[4];
            }
            if (MouseOver is HomeWrecker)
            {
                return _outlines[5];
            }
            if (MouseOver is FusionCannon)
            {
                return _outlines[6];
            }
            if (MouseOver is WarCrawlers.Actors.Weapons.ACannon)
            {
                return _outlines[7];
            }
            if (MouseOver is Armor)
            {
                return _outlines[8];
            }
            if (MouseOver is WarCrawlers.Actors.Weapons.Booster)
            {
                return _outlines[9];
            }
            return null; 
        }

        /// <summary>
        /// Runs every frame over all modules, so a module glows only while its action is held and
        /// reverts on the first update after release, or as soon as AllowGlow is cleared.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            foreach (Module module in Crawler.Modules)
            {
                if (AllowGlow && module.ShowKeyBinding && PlayerInput.IsActionPressed(module.ActionIndex))
                {
                    TextureHelper.ReplaceTexture(module, _weapons, _weaponsGreenGlow);
                }
                else
                {
                    TextureHelper.ReplaceTexture(module, _weaponsGreenGlow, _weapons);
                }
            }
            base.Update(gameTime);
        }

        public void Draw(ISpriteBatch spriteBatch)
        {
            if (MouseOver != null)
            {
                SpriteFrame frame = GetOutline();
                _outlineSprite.Rectangle = frame.Rectangle;
                _outlineSprite.Origin = frame.Origin;
                _outlineSprite.Position = MouseOver.WorldPosition;
                _outlineSprite.Rotation = MouseOver.WorldRotation;
                // World values are recomputed by hand because the outline sprite takes its
                // position and rotation straight from the hovered module rather than from a parent
                // node.
                NodeTree.UpdateWorldValues(_outlineSprite);
                SpriteTree.Draw(_outlineSprite, Game.XnaSpriteBatch);
            }
            
            foreach (Module module in Crawler.Modules)
            {
                if (module.ShowKeyBinding)
                {
                    // Icons are drawn at the module's world position with rotation 0, so they stay
                    // upright as the module turns.
                    int index = GetSafeIndex(module.ActionIndex);
                    if (index != -1)
                    {
                        SpriteFrame frame = _frames[index];
                        spriteBatch.Draw(frame.Texture, module.WorldPosition, frame.Rectangle, Color.White, 0, frame.Origin, 1, SpriteEffects.None, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Turns an action index into a button frame index: without a controller it adds 14,
        /// reading later frames of the sheet (action 3 becomes frame 17), and any result past the
        /// end of the frame array becomes -1 so Draw skips the icon.
        /// </summary>
        private int GetSafeIndex(int actionIndex)
        {
            if (!IsControllerConnected)
            {
                actionIndex += 14;
            }
            if (actionIndex >= _frames.Length)
            {
                actionIndex = -1;
            }
            return actionIndex;
        }
    }
}
