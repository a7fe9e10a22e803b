/*
 * Base for settings screens: columns of menu items above a horizontal bottom menu, navigated
 * through MenuInput with sounds, plus a yes/no message box. Subclasses supply the content and
 * respond through the abstract hooks. Update moves focus and calls Enter/Leave, Click,
 * ClickLeft/ClickRight and the BottomMenu hooks; when the box is confirmed with Yes, it calls
 * Accept or BottomMenuAccept on whatever had focus when OpenMessageBox was called. Focus is held
 * in MenuIndex and MenuItemIndex, or in BottomMenuIndex while IsInBottomMenu is true. Next and
 * Prev skip spacers and headers and fall into the bottom menu at either end. Draw lays everything
 * out in 1280 by 720 coordinates under the resolution transform.
 */
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Scenes;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WarCrawlers.Input;
using WarCrawlers.Scenes.Settings.Menus;

namespace WarCrawlers.Scenes.Settings
{
    public abstract class SettingsScene : Scene
    {
        /// <summary>
        /// Message box text and current choice, Yes (true) or No (false); the choice resets to No
        /// whenever the box closes.
        /// </summary>
        private string _messageBoxText;
        private bool _messageBoxValue;

        public MainGame Game { get; private set; }
        public MenuInput MenuInput { get; private set; }

        public INode Background { get; private set; }
        /// <summary>
        /// Null entries are spacers and HeaderMenuItem entries are captions; Next and Prev never
        /// leave focus on either.
        /// </summary>
        public ISettingsMenu[] Menus { get; set; }
        public int MenuIndex { get; set; }
        public int MenuItemIndex { get; set; }

        public string[] BottomMenu { get; set; }
        public int BottomMenuIndex { get; set; }
        public bool IsInBottomMenu { get; set; }

        public bool IsMessageBoxOpen { get; private set; }

        public SettingsScene(MainGame game)
            : base()
        {
            this.Game = game;
        }

        public override void LoadContent()
        {
            // MenuInput is read from an XML file, and the background's world values are computed
            // once before the subclass's Load runs.
            Background = Game.ContentManager.Load<INode>("Scenes/SettingsScene");

            XmlSerializer<MenuInput> menuSerializer = new XmlSerializer<MenuInput>();
            MenuInput = menuSerializer.Load(FileHelper.CleanPath("Content\\Input\\MenuInput.xml"));

            NodeTree.UpdateWorldValues(Background);

            Load();
        }

        /// <summary>
        /// Puts focus on the first bottom-menu entry.
        /// </summary>
        public void Reset()
        {
            IsInBottomMenu = true;
            BottomMenuIndex = 0;
        }

        public virtual void Draw()
        {
            
        }

        public override void Update(GameTime gameTime)
        {
            // While the box is open, only Left/Right, Enter and Back are read, so focus cannot
            // move underneath it.
            if (IsMessageBoxOpen)
            {
                if (MenuInput.Left.IsPressedOnce || MenuInput.Right.IsPressedOnce)
                {
                    MainGame.SoundManager.GetCue("MenuUpDown").Play();
                    _messageBoxValue = !_messageBoxValue;
                }

                if (MenuInput.Enter.IsPressedOnce)
                {
                    MainGame.SoundManager.GetCue("MenuSelect").Play();
                    // Only Yes triggers Accept or BottomMenuAccept for the focused entry; both Yes
                    // and No close the box.
                    if (_messageBoxValue)
                    {
                        if (IsInBottomMenu)
                            BottomMenuAccept(BottomMenu[BottomMenuIndex]);
                        else
                            Accept(Menus[MenuIndex][MenuItemIndex]);
                    }

                    _messageBoxValue = false;
                    IsMessageBoxOpen = false;
                }

                if (MenuInput.Back.IsPressedOnce)
                {
                    MainGame.SoundManager.GetCue("MenuSelect").Play();
                    _messageBoxValue = false;
                    IsMessageBoxOpen = false;
                    return;
                }
            }
            else
            {
                // Left/Right cycle with wrap-around through the bottom menu or, when there are
                // several menus, across menus. With a single menu and focus on an item, they go to
                // ClickLeft/ClickRight instead.
                if (IsInBottomMenu || Menus.Length > 1)
                {
                    if (MenuInput.Left.IsPressedOnce)
                    {
                        MainGame.SoundManager.GetCue("MenuUpDown").Play();
                        if (IsInBottomMenu)
                        {
                            // With three entries, index 0 moving left wraps to 2, and index 2
                            // moving right wraps to 0.
                            BottomMenuIndex -= 1;
                            if (BottomMenuIndex < 0)
                                BottomMenuIndex = BottomMenu.Length - 1;
                        }
                        else
                        {
                            MenuIndex -= 1;
                            if (MenuIndex < 0)
                                MenuIndex = Menus.Length - 1;
                        }
                    }

                    if (MenuInput.Right.IsPressedOnce)
                    {
                        MainGame.SoundManager.GetCue("MenuUpDown").Play();
                        if (IsInBottomMenu)
                        {
                            BottomMenuIndex += 1;
                            if (BottomMenuIndex > BottomMenu.Length - 1)
                                BottomMenuIndex = 0;
                        }
                        else
                        {
                            MenuIndex += 1;
                            if (MenuIndex > Menus.Length - 1)
                                MenuIndex = 0;
                        }
                    }
                }
                else
                {
                    if (MenuInput.Left.IsPressedOnce)
                    {
                        MainGame.SoundManager.GetCue("MenuUpDown").Play();
                        ClickLeft(Menus[0][MenuItemIndex]);
                    }

                    if (MenuInput.Right.IsPressedOnce)
                    {
                        MainGame.SoundManager.GetCue("MenuUpDown").Play();
                        ClickRight(Menus[0][MenuItemIndex]);
                    }
                }

                if (MenuInput.Up.IsPressedOnce)
                {
                    MainGame.SoundManager.GetCue("MenuUpDown").Play();

                    if (IsInBottomMenu)
                    {
                        IsInBottomMenu = false;
                        BottomMenuLeave();
                        // Set one past the last item so that Prev lands on the last focusable item
                        // of the current menu.
                        MenuItemIndex = Menus[MenuIndex].Count;
                    }
                    else
                    {
                        Leave(Menus[MenuIndex][MenuItemIndex]);
                    }

                    // Leave runs before moving and Enter after. Enter is skipped when Prev or Next
                    // ran off the end, because BottomMenuEnter has already run there.
                    Prev();

                    if (!IsInBottomMenu)
                    {
                        Enter(Menus[MenuIndex][MenuItemIndex]);
                    }
                }

                if (MenuInput.Down.IsPressedOnce)
                {
                    MainGame.SoundManager.GetCue("MenuUpDown").Play();

                    if (IsInBottomMenu)
                    {
                        IsInBottomMenu = false;
                        BottomMenuLeave();
                        // Starts at -1 so that Next lands on the first focusable item.
                        MenuItemIndex = -1;
                    }
                    else
                    {
                        Leave(Menus[MenuIndex][MenuItemIndex]);
                    }
                    

                    Next();

                    if (!IsInBottomMenu)
                    {
                        Enter(Menus[MenuIndex][MenuItemIndex]);
                    }
                }

                if (MenuInput.Enter.IsPressedOnce)
                {
                    MainGame.SoundManager.GetCue("MenuSelect").Play();
                    if (IsInBottomMenu)
                        BottomMenuClick(BottomMenu[BottomMenuIndex]);
                    else
                        Click(Menus[MenuIndex][MenuItemIndex]);
                }

                if (MenuInput.Back.IsPressedOnce)
                {
                    MainGame.SoundManager.GetCue("MenuSelect").Play();
                    // Back first saves through the subclass, then calls its Back hook.
                    Save();
                    Back();
                }
            }
        }

        /// <summary>
        /// Steps forward, recursing past null spacers and headers; past the last item, focus moves
        /// to the bottom menu and BottomMenuEnter runs. For items [header, A, null, B], moving from
        /// index 1 skips index 2 and lands on 3.
        /// </summary>
        public void Next()
        {
            var menu = Menus[MenuIndex];
            MenuItemIndex += 1;

            if (MenuItemIndex > menu.Count - 1)
            {
                IsInBottomMenu = true;
                BottomMenuEnter();
                return;
            }

            if (menu[MenuItemIndex] == null || menu[MenuItemIndex] is HeaderMenuItem)
                Next();
        }

        /// <summary>
        /// Mirror of Next going upward; dropping below index 0 also enters the bottom menu.
        /// </summary>
        public void Prev()
        {
            var menu = Menus[MenuIndex];
            MenuItemIndex -= 1;

            if (MenuItemIndex < 0)
            {
                IsInBottomMenu = true;
                BottomMenuEnter();
                return ;
            }

            if (menu[MenuItemIndex] == null || menu[MenuItemIndex] is HeaderMenuItem)
                Prev();
        }

        /// <summary>
        /// No is preselected, and the entry focused at this moment is the one later passed to
        /// Accept or BottomMenuAccept.
        /// </summary>
        public void OpenMessageBox(string text)
        {
            _messageBoxText = text;
            IsMessageBoxOpen = true;
        }

        public abstract void Load();
        public abstract void Save();
        public abstract void Click(ISettingsMenuItem menuItem);
        public abstract void ClickLeft(ISettingsMenuItem menuItem);
        public abstract void ClickRight(ISettingsMenuItem menuItem);
        public abstract void Enter(ISettingsMenuItem menuItem);
        public abstract void Leave(ISettingsMenuItem menuItem);
        public abstract void Accept(ISettingsMenuItem menuItem);
        public abstract void BottomMenuClick(string text);
        public abstract void BottomMenuEnter();
        public abstract void BottomMenuLeave();
        public abstract void BottomMenuAccept(string text);
        public abstract void Back();

        /// <summary>
        /// Draw order sets layering: background, menu columns, bottom menu, the subclass's Draw()
        /// hook, then the message box on top.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            Game.GraphicsDevice.Clear(Color.Black);
            Game.SpriteBatch.Begin(SpriteSortMode.Immediate, 
                null, null, null, null, null, Game.ResolutionManager.TransformMatrix);

            SpriteTree.Draw(Background, Game.XnaSpriteBatch);

            // Each menu starts at its own Position. A non-null item advances 30 units and a null
            // spacer 10; a header below the first row gets 10 extra above it and is drawn at 30
            // percent white.
            for (int i = 0; i < Menus.Length; i++)
            {
                ISettingsMenu menu = Menus[i];
                Vector2 p = menu.Position;
                for (int j1 = 0; j1 < menu.Count; j1++)
                {
                    Color color = Color.White;

                    ISettingsMenuItem menuItem = menu[j1];
                    if (menuItem is HeaderMenuItem)
                    {
                        if(j1 > 0)
                            p.Y += 10;
                        color = Color.White * 0.3f;
                    }

                    if(menuItem != null)
                    {
                        Game.SpriteBatch.DrawString(Game.Font, menuItem.Text, p, color);

                        // The focus rectangle is drawn only when focus is on this item in this
                        // column, not in the bottom menu.
                        if (!IsInBottomMenu && MenuIndex == i && MenuItemIndex == j1)
                            DrawTextRectangle(menuItem.Text, p);

                        p.Y += 30;
                    }
                    else
                    {
                        p.Y += 10;
                    }
                }
            }

            DrawBottomMenuItems();

            Draw();

            DrawMessageBox();

            Game.SpriteBatch.End();
        }

        /// <summary>
        /// Lays entries in a row at y 640 with 112 units between them, centred on x 640. For widths
        /// 100 and 60, the total is 100+112+60+112-112 = 272, half is 136, so the row starts at x
        /// 504, truncated to a whole number.
        /// </summary>
        public void DrawBottomMenuItems()
        {
            if (BottomMenu == null) return;

            int margin = 112;
            Vector2 position = new Vector2(0, 640);
            for (int i = 0; i < BottomMenu.Length; i++)
            {
                position.X += Game.Font.MeasureString(BottomMenu[i]).X + margin;
            }
            position.X -= margin;
            position.X *= 0.5f;
            position.X = 640 - position.X;
            position.X = (int)position.X;

            for (int i = 0; i < BottomMenu.Length; i++)
            {
                Game.SpriteBatch.DrawString(Game.Font, BottomMenu[i], position, Color.White);

                if (IsInBottomMenu && BottomMenuIndex == i)
                    DrawTextRectangle(BottomMenu[i], position);

                position.X += Game.Font.MeasureString(BottomMenu[i]).X + margin;
            }
        }

        public void DrawMessageBox()
        {
            if (IsMessageBoxOpen)
            {
                // The box is the text size plus 60 by 100, centred on screen. The text is centred
                // then raised 20, and Yes/No sit 40 below it, centred on x 590 and 690.
                Vector2 textSize = Game.Font.MeasureString(_messageBoxText);
                DrawBox(textSize + new Vector2(60, 100));

                Vector2 p = (new Vector2(1280, 720) - textSize) * 0.5f;
                p.Y -= 20;
                Game.SpriteBatch.DrawString(Game.Font, _messageBoxText, p, Color.White);

                p.Y += 40;

                string yes = "Yes";
                string no = "No";
                Vector2 yesSize = Game.Font.MeasureString(yes) * 0.5f;
                Vector2 noSize = Game.Font.MeasureString(no) * 0.5f;

                Vector2 yesP = new Vector2(590 - yesSize.X, p.Y);
                Vector2 noP = new Vector2(690 - noSize.X, p.Y);
                Game.SpriteBatch.DrawString(Game.Font, yes, yesP, Color.White);
                Game.SpriteBatch.DrawString(Game.Font, no, noP, Color.White);

                // The rectangle marks the current choice, which is No unless Left/Right flipped
                // it.
                if (_messageBoxValue) DrawTextRectangle(yes, yesP);
                else DrawTextRectangle(no, noP);
            }
        }

        /// <summary>
        /// Outlines the measured text size, widened by 8 units on each side, with a 2-unit border.
        /// </summary>
        public void DrawTextRectangle(string text, Vector2 position)
        {
            Vector2 textSize = Game.Font.MeasureString(text);
            BoundingBox2 rect = new BoundingBox2(position, position + textSize);
            rect.Min -= new Vector2(8, 0);
            rect.Max += new Vector2(8, 0);
            DrawRectangleBorder(rect.ToRectangle(), Color.White, 2);
        }

        public void DrawRectangleFill(Rectangle rectangle, Color color)
        {
            Game.SpriteBatch.Draw(TextureHelper.WhitePixel, rectangle, color);
        }

        /// <summary>
        /// Four strips drawn inside the rectangle (left, top, right, bottom), each one thickness
        /// wide.
        /// </summary>
        public void DrawRectangleBorder(Rectangle rectangle, Color color, int thickness)
        {
            Game.SpriteBatch.Draw(TextureHelper.WhitePixel, new Rectangle(rectangle.X, rectangle.Y, thickness, rectangle.Height), color);
            Game.SpriteBatch.Draw(TextureHelper.WhitePixel, new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, thickness), color);
            Game.SpriteBatch.Draw(TextureHelper.WhitePixel, new Rectangle(rectangle.X + rectangle.Width - thickness, rectangle.Y, thickness, rectangle.Height), color);
            Game.SpriteBatch.Draw(TextureHelper.WhitePixel, new Rectangle(rectangle.X, rectangle.Y + rectangle.Height - thickness, rectangle.Width, thickness), color);
        }

        /// <summary>
        /// Dims the whole 1280 by 720 screen to 70 percent black, then draws a near-opaque box of
        /// the given size centred at 640,360 with a white border.
        /// </summary>
        public void DrawBox(Vector2 size)
        {
            Vector2 center = new Vector2(1280, 720) * 0.5f;
            size *= 0.5f;
            BoundingBox2 box = new BoundingBox2(-size, size) + center;
            Rectangle r = box.ToRectangle();
            DrawRectangleFill(new Rectangle(0, 0, 1280, 720), Color.Black * 0.7f);
            DrawRectangleFill(r, Color.Black * 0.95f);
            DrawRectangleBorder(r, Color.White, 2);
        }

    }
}
