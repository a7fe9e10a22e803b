/*
 * Runs a gate node's open and close animation. LoadContent finds the gate's child nodes by name:
 * the player start, four lights and a dust emitter. It then loads an "Open" animation from content
 * and binds it to the gate. Open plays that animation forward with a sound cue and a dust burst,
 * and Close plays it backward. Update must be called every frame to advance the animation.
 * LoadContent must run before Open, Close or Update, because those use OpenAnimation and
 * DustEmitter without checking for null.
 */
namespace WarCrawlers.Actors.Builder
{
    #region Using Directives

    using Bismuth.Framework;
    using Bismuth.Framework.Animations;
    using Bismuth.Framework.Composite;
    using Bismuth.Framework.Content;
    using Bismuth.Framework.Particles;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    #endregion

    public class Gate : Node
    {
        #region Constructors

        #endregion

        #region Public Properties

        public Animation OpenAnimation { get; private set; }

        public INode PlayerStart { get; private set; }

        public INode[] XboxLights { get; private set; }

        #endregion

        #region Public Fields

        public IParticleEmitter DustEmitter;

        #endregion

        #region Public Methods

        public void LoadContent(IContentManager contentManager)
        {
            PlayerStart = NodeTree.Find(this, "PlayerStart");
            XboxLights = new INode[4];
            // The lookup names are one-based, so index 0 holds the node named "XboxLight1" and
            // index 3 holds "XboxLight4".
            for (int i = 0; i < 4; i++)
            {
                XboxLights[i] = NodeTree.Find(this, "XboxLight" + (i + 1));
            }

            DustEmitter = NodeTree.Find<IParticleEmitter>(this, "DustEmitter");

            OpenAnimation = contentManager.Load<Animation>("Animations/Gate#Open", true);
            OpenAnimation.Bind(this);
        }

        public void Open()
        {
            // This guard stops the sound and dust from restarting while the animation plays.
            // Because it checks only the state, a backward play started by Close also blocks Open
            // until it stops.
            if (OpenAnimation.State != AnimationState.Playing)
            {
                MainGame.SoundManager.GetCue("DoorOpen").Play();
                OpenAnimation.Direction = AnimationDirection.Forward;
                OpenAnimation.Play();
                DustEmitter.Emit();
            }
        }

        public void Close()
        {
            OpenAnimation.Direction = AnimationDirection.Backward;
            OpenAnimation.Play();
        }

        public override void Update(GameTime gameTime)
        {
            OpenAnimation.Update(gameTime);
        }

        #endregion
    }
}
