/*
 * Shows lines of text in a panel that slides in as a tooltip while the grabber stays inside a
 * fixed rectangle. Game must be set before Initialize runs. Initialize finds the TextHost child,
 * loads and binds the In and Out animations, and turns tooltips on. Update counts down a delay
 * while the grabber is inside the rectangle, then plays In. When the grabber leaves, Update resets
 * the delay and plays Out. Setting Text rebuilds one TextArea child per string and restarts the
 * delay.
 */
namespace WarCrawlers.Actors.Builder.Layers
{
    #region Using Directives

    using Bismuth.Framework;
    using Bismuth.Framework.Animations;
    using Bismuth.Framework.Composite;

    using Microsoft.Xna.Framework;

    #endregion

    public class DescriptionLayer : Node
    {
        #region Fields

        /// <summary>
        /// This delay is in milliseconds because Update subtracts ElapsedGameTime.TotalMilliseconds
        /// from the timer. At about 16.7 ms per frame, the tooltip appears after roughly 90 frames.
        /// </summary>
        private float _toolTipCooldown = 1500.0f;
        private float _toolTipTimer;

        private string[] _text;

        #endregion

        #region Public Properties

        public MainGame Game { get; set; }

        public INode TextHost { get; private set; }

        public Animation In { get; set; }

        public Animation Out { get; set; }

        public BoundingBox2 MenuItemsBounds { get; set; }

        public Grabber Grabber { get; set; }

        public bool AllowToolTip { get; set; }

        #endregion

        #region Public Properties

        public string[] Text
        {
            get
            {
                return this._text;
            }

            set
            {
                // This compares references, so assigning the same array again neither rebuilds the
                // lines nor resets the timer. A new array with equal contents does both. The value
                // must be non-null, because GenerateLines reads its Length, and Initialize must
                // have set TextHost first.
                if (this._text != value)
                {
                    this._text = value;
                    this._toolTipTimer = _toolTipCooldown;
                    this.GenerateLines();
                }
            }
        }

        private void GenerateLines()
        {
            // Old lines are removed first, so a shorter array leaves no leftover TextAreas.
            this.TextHost.Children.Clear(); 
            for (int i = 0; i < this._text.Length; i++)
            {
                TextArea textArea = new TextArea();
                textArea.Game = this.Game;
                textArea.Text = this._text[i];
                // Lines stack downward 16 units apart; for example, the third string (i = 2) sits
                // at y = 32.
                textArea.Position = new Vector2(0.0f, 16.0f * i);
                textArea.Color = Color.White;
                textArea.Font = this.Game.SystemFont;
                this.TextHost.Children.Add(textArea);
            }
        }

        #endregion

        #region Constructors

        #endregion

        #region Public Methods

        public void Play()
        {
            this.In.Play();
        }

        #endregion

        #region Public Virtual Methods

        public void Initialize()
        {
            this.MenuItemsBounds = new BoundingBox2(480f, -10, 800f, 730f);
            this.TextHost = NodeTree.Find(this, "TextHost");

            this.In = this.Game.ContentManager.Load<Animation>("Animations/Builder/Layers/DescriptionLayer#In", true);
            this.In.Bind(this);

            this.Out = this.Game.ContentManager.Load<Animation>("Animations/Builder/Layers/DescriptionLayer#Out", true);
            this.Out.Bind(this);

            AllowToolTip = true;
        }

        public override void Update(GameTime gameTime)
        {
            float elapsedTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

            if (AllowToolTip && this.MenuItemsBounds.Contains(this.Grabber.Position))
            {
                if (_toolTipTimer > 0.0f)
                {
                    _toolTipTimer -= elapsedTime;
                }
                else
                {
                    // In starts only from Stopped and never while Out is still playing, so a
                    // slide-in cannot interrupt a slide-out. Each branch resets the other
                    // animation, which makes In and Out take turns.
                    if (this.In.State == AnimationState.Stopped && this.Out.State != AnimationState.Playing)
                    {
                        this.In.Play();
                        this.Out.Reset();
                    }
                }
            }
            else
            {
                // Leaving the rectangle, or turning tooltips off, restores the full 1500 ms delay,
                // so re-entering waits the whole time again.
                _toolTipTimer = _toolTipCooldown;
                if (this.Out.State == AnimationState.Stopped && this.In.State != AnimationState.Playing)
                {
                    this.Out.Play();
                    this.In.Reset();
                }
            }

            // Both animations advance every frame, whichever branch ran above.
            this.In.Update(gameTime);
            this.Out.Update(gameTime);
        }
        
        #endregion
    }
}
