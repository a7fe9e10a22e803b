/*
 * Base for objects that the player can drain of life or bring back by clicking them while standing
 * close enough. Initialize builds the animation map from the AnimationInfo fields, which must be
 * filled in before it runs, then applies the alive or dead hook. Each Update freezes a non-player
 * object during a transition, runs the base update, switches between moving and resting
 * animations, turns a fresh left click on the hovered object into takeLifeFrom or giveLifeTo,
 * advances the transition or the current animation, and destroys a living object that reaches an
 * open door. IsAlive setters run the virtual hooks, and the satisfied and hovered states are
 * reported through events.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Mortis.src.GameStates;

namespace Mortis.src
{
    public class InteractiveMortisObject : MortisObject
    {
        /// <summary>
        /// Handlers get the sender and the new state; the hovered handler reuses the same parameter
        /// name.
        /// </summary>
        public delegate void SatisfiedChangedEventHandler(object sender, bool satisfied);
        public delegate void HoveredChangedEventHandler(object sender, bool satisfied);

        /// <summary>
        /// Compared with the distance between the player's centre and this object's centre in
        /// isDeathClose.
        /// </summary>
        private float maxInteractionDistance = 450;

        private bool isAlive = true;
        /// <summary>
        /// A dead object still collides when alwaysCollide is set.
        /// </summary>
        public bool Collides
        {
            get { return alwaysCollide || IsAlive; }
        }

        /// <summary>
        /// Setting through the property copies the frame size into boundingDimensions and calls
        /// UpdateSize; the direct field assignments in Update skip that resize.
        /// </summary>
        public Animation CurrentAnimation
        {
            get
            {
                return currentAnimation;
            }
            set
            {
                currentAnimation = value;
                this.boundingDimensions.X = currentAnimation.FrameRectangle.Width;
                this.boundingDimensions.Y = currentAnimation.FrameRectangle.Height;
                UpdateSize();
            }
        }

        /// <summary>
        /// Reads the transition's Playing state. Setting true first lines the playback direction up
        /// with the current life state, so callers must set IsAlive before this.
        /// </summary>
        protected bool isTransitioning
        {
            get { return transitionAnimation.Playing; }
            set
            {
                if (value)
                {
                    // the first part of the transition was reversed move transition the opposite way
                    if (isAlive != transitionAnimation.Reverse)
                    {
                        transitionAnimation.Reverse = !transitionAnimation.Reverse;
                        int temp = transitionAnimation.StartFrame;
                        transitionAnimation.StartFrame = transitionAnimation.EndFrame;
                        transitionAnimation.EndFrame = temp;

                        if (transitionAnimation.StartFrame > transitionAnimation.EndFrame)
                        {
                            transitionAnimation.StartFrame--;
                            transitionAnimation.EndFrame--;
                        }
                        else
                        {
                            transitionAnimation.StartFrame++;
                            transitionAnimation.EndFrame++;
                        }
                    }
                    transitionAnimation.Reset();
                    transitionAnimation.Play();
                }
                else
                {
                    transitionAnimation.Stop();
                }
            }
        }

        /// <summary>
        /// The setter runs OnGainLife or OnLoseLife on every assignment, even when the value does
        /// not change.
        /// </summary>
        public bool IsAlive
        {
            get { return isAlive; }
            set
            {
                isAlive = value;
                if (value)
                {
                    OnGainLife();
                }
                else
                {
                    OnLoseLife();
                }
            }
        }

        public event SatisfiedChangedEventHandler SatisfiedChanged;

        
        private bool _isSatisfied;
        /// <summary>
        /// Raises SatisfiedChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsSatisfied
        {
            get { return _isSatisfied; }
            protected set
            {
                _isSatisfied = value;
                OnSatisfiedChanged(_isSatisfied);
            }
        }

        public event HoveredChangedEventHandler HoveredChanged;
        private bool _isHovered;
        /// <summary>
        /// The event is raised only when the assigned value differs from the stored one; afterwards
        /// the stored flag is replaced by the registered mouse's own IsOnObject test, so the getter
        /// and the next comparison use that result.
        /// </summary>
        public bool IsHovered
        {
            get { return _isHovered; }
            protected set 
            {
                bool wasHovered = _isHovered;
                _isHovered = value;

                if (wasHovered != _isHovered)
                {
                    OnHoveredChanged(_isHovered);
                }
                // The mouse is looked up lazily under the "mouse" key of the level's object
                // register and then cached.
                mouse = mouse ?? (MortisMouse) level.ObjectRegister["mouse"];
                _isHovered = mouse.IsOnObject(this);


            }
        }

        /// <summary>
        /// Current and previous mouse states; comparing them makes a held button count as one click
        /// only.
        /// </summary>
        private MouseState cur;
        private MouseState prev;
        private MortisMouse mouse;

        /**
         * Contains all the animations provided 
         * Default mapping: all string are hardcoded in Initialize()
         * "alive": the animation when its alive
         * "dead": the animation when it's dead
         * "transition": the transition animation, played between the 2 states.  There is an overriding in the sense that the transition 
         * animation takes over the previous but also uses position and size for rendering from the previous (character size)
         * "moving": the animation played when it's moving, can be null, in which case no moving animation, if moving animation exists,
         * overrides the alive and dead animation
         * "special": special animation, that is played once, everything you want
         */
        public readonly IDictionary<String, Animation> animationMap;
        /**
         * The current animation beeing played
         */
        private Animation currentAnimation;
        /**
         * Transition animation
         */
        protected Animation transitionAnimation;

        //all parameters are public because I'm to lazy to write build classes lol
        //there are set in tiled by the property system, and are mapped
        public AnimationInfo stateInfoAlive = null;
        public AnimationInfo stateInfoDead = null;
        public AnimationInfo stateInfoTransition = null;
        public AnimationInfo stateInfoMoving = null;
        public AnimationInfo stateInfoSpecial = null;
        /// <summary>
        /// Forces Collides to true whatever the life state.
        /// </summary>
        public bool alwaysCollide;

        public InteractiveMortisObject(MortisLevel game,
                                       Vector2 position = default(Vector2),
                                       string textureString = null,
                                       Vector2 boundingDimensions = default(Vector2),
                                       Vector2? boundingOffset = null,
                                       float scale = 1,
                                       SpriteEffects spriteEffects = SpriteEffects.None, bool alive = true,
                                       IList<Behavior> behaviors = null) :
            base(game, position, textureString, boundingDimensions, boundingOffset, scale, spriteEffects)
        {
            this.animationMap = new Dictionary<String, Animation>();
            this.transitionAnimation = new Animation(14, true,false);// default value
            // Seeding prev here means a button already held when the object is created does not
            // count as a fresh press.
            this.prev = Mouse.GetState();
            // Writes the field, not the property, so no hook runs before Initialize has built the
            // animation map.
            this.isAlive = alive;
            this.behaviors = behaviors ?? new List<Behavior>();
        }

        public override void Initialize()
        {
            // The default transition is loaded first and is replaced below when
            // stateInfoTransition is set. Each configured AnimationInfo passes its loop flag
            // negated to the Animation constructor.
            this.transitionAnimation.Load(level.Content.Load<Texture2D>("Assets/global/transitions/shoddy transition/shoddytransition"),3,4);
                // null animation are checked onbefore evaluating properties
            if (this.stateInfoAlive != null)
            {
                Animation aliveAnim = new Animation(
                    stateInfoAlive.fps, level.Content.Load<Texture2D>(stateInfoAlive.textureName),
                    stateInfoAlive.width, stateInfoAlive.height,
                    stateInfoAlive.animationSlice, !stateInfoAlive.loop, stateInfoAlive.reverse
                );
                this.animationMap["alive"] = aliveAnim;
            }
            if (this.stateInfoDead != null)
            {
                Animation deadAnim = new Animation(
                    stateInfoDead.fps, level.Content.Load<Texture2D>(stateInfoDead.textureName),
                    stateInfoDead.width, stateInfoDead.height,
                    stateInfoDead.animationSlice, !stateInfoDead.loop, stateInfoDead.reverse
                );
                this.animationMap["dead"] = deadAnim;
            }
            if (this.stateInfoTransition != null)
            {
                Animation transitionAnim = new Animation(
                    stateInfoTransition.fps, level.Content.Load<Texture2D>(stateInfoTransition.textureName),
                    stateInfoTransition.width, stateInfoTransition.height,
                    stateInfoTransition.animationSlice, !stateInfoTransition.loop, stateInfoTransition.reverse
                );
                this.animationMap["transition"] = transitionAnim;
                this.transitionAnimation = transitionAnim;
            }
            if (this.stateInfoMoving != null)
            {
                Animation movingAnim = new Animation(
                    stateInfoMoving.fps, level.Content.Load<Texture2D>(stateInfoMoving.textureName),
                    stateInfoMoving.width, stateInfoMoving.height,
                    stateInfoMoving.animationSlice, !stateInfoMoving.loop, stateInfoMoving.reverse
                );
                this.animationMap["moving"] = movingAnim;
            }
            if (this.stateInfoSpecial != null)
            {
                Animation specialAnim = new Animation(
                    stateInfoSpecial.fps, level.Content.Load<Texture2D>(stateInfoSpecial.textureName),
                    stateInfoSpecial.width, stateInfoSpecial.height,
                    stateInfoSpecial.animationSlice, !stateInfoSpecial.loop, stateInfoSpecial.reverse
                );
                this.animationMap["special"] = specialAnim;
            }

            // The hook sets the starting animation through the property, so bounding dimensions
            // are already set when base.Initialize runs.
            if (isAlive)
            {
                OnGainLife();
            }
            else
            {
                OnLoseLife();
            }

            base.Initialize();
        }

        /// <summary>
        /// Measures centre to centre using the bounding rectangles. Example: player centre (100,
        /// 100) and object centre (400, 500) are 500 apart, which is not below 450, so the result
        /// is false.
        /// </summary>
        private bool isDeathClose()
        {
            Vector2 playerCenter = new Vector2(level.player.BoundingRectangle.X + level.player.BoundingRectangle.Width / 2f,
                               level.player.BoundingRectangle.Y + level.player.BoundingRectangle.Height / 2f);
            Vector2 objectCenter = new Vector2(this.BoundingRectangle.X + this.BoundingRectangle.Width / 2f,
                this.BoundingRectangle.Y + this.BoundingRectangle.Height / 2f);

            float distance = Vector2.Distance(playerCenter, objectCenter);

            if (distance < this.maxInteractionDistance)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only when no transition is playing, the object is alive and the player is close; it
        /// hands the object's centre to the player, marks the object dead and then starts the
        /// transition. Returns whether it acted.
        /// </summary>
        public bool takeLifeFrom()
        {
            if (!this.isTransitioning && this.isAlive && this.isDeathClose())
            {
                level.player.TakeLife(new Vector2(this.BoundingRectangle.Center.X, this.BoundingRectangle.Center.Y));
                this.IsAlive = false;
                this.isTransitioning = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Like takeLifeFrom in reverse, but the object revives only if the player's tryGiveLife
        /// accepts the object's centre.
        /// </summary>
        public bool giveLifeTo()
        {
            if (!this.isTransitioning && !this.isAlive && this.isDeathClose())
            {
                if (level.player.tryGiveLife(new Vector2(this.BoundingRectangle.Center.X, this.BoundingRectangle.Center.Y)))
                {
                    this.IsAlive = true;
                    this.isTransitioning = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Switches to the "dead" animation through the property, which resizes the bounds, and
        /// plays it; without such an entry the current animation stays as it was.
        /// </summary>
        public virtual void OnLoseLife()
        {
            if (this.animationMap == null)
            {
                return;
            }
            Animation anim = null;
            this.animationMap.TryGetValue("dead", out anim);
            if (anim != null)
            {
                CurrentAnimation = anim;
                anim.Play();
            }
        }

        /// <summary>
        /// Mirror of OnLoseLife using the "alive" entry.
        /// </summary>
        public virtual void OnGainLife()
        {
            if (this.animationMap == null)
            {
                return;
            }
            Animation anim = null;
            this.animationMap.TryGetValue("alive", out anim);
            if (anim != null)
            {
                CurrentAnimation = anim;
                anim.Play();
            }
        }

        public override void Update(GameTime gameTime)
        {
            // Once a "special" animation stops playing, the object falls back to its alive or dead
            // animation; this lookup expects both keys to exist whenever "special" does.
            if (this.animationMap.ContainsKey("special"))
            {
                if (this.currentAnimation != null && !this.currentAnimation.Playing && this.currentAnimation == this.animationMap["special"])
                {
                    if (this.isAlive)
                    {
                        this.currentAnimation = this.animationMap["alive"];
                    }
                    else
                    {
                        this.currentAnimation = this.animationMap["dead"];
                    }
                }
            }

            // A squared speed above 1e-10, a speed of about 1e-5, counts as moving.
            float speedSquared = this.velocity.LengthSquared();
            // During a transition a moving non-player object has its velocity zeroed and movement
            // blocked; in every other case movement is allowed again.
            if (this.isTransitioning && speedSquared > 0.0000000001f && !(this is Player))
            {
                this.velocity = new Vector2();
                speedSquared = 0;
                this.canMove = false;
            }
            else
            {
                this.canMove = true;
            }

            base.Update(gameTime);
            // The switch follows this frame's motion, so an object that stopped in this update (and
            // an animation its behaviors started then) no longer counts as moving; frozen stays 0.
            if (this.canMove)
            {
                speedSquared = this.velocity.LengthSquared();
            }

            // Entering motion restarts the moving animation from its reset point; stopping returns
            // to the alive or dead animation, which keeps its own frame position.
            if (this.animationMap.ContainsKey("moving"))
            {
                if (speedSquared > 0.0000000001f && this.currentAnimation != this.animationMap["moving"])
                {
                    this.currentAnimation = this.animationMap["moving"];
                    this.currentAnimation.Reset();
                    this.currentAnimation.Play();
                }
                else if (speedSquared < 0.0000000001f && this.currentAnimation == this.animationMap["moving"])
                {
                    if (isAlive)
                    {
                        this.currentAnimation = this.animationMap["alive"];
                    }
                    else
                    {
                        this.currentAnimation = this.animationMap["dead"];
                    }
                }
            }

            // The screen mouse position is converted to world coordinates so it can be tested
            // against the inclusive bounding rectangle; the object must also be within interaction
            // distance to count as hovered.
            this.cur = Mouse.GetState();
            mouse = mouse ?? (MortisMouse) level.ObjectRegister["mouse"];
            Vector2 temp = level.camera.CameraToWorld(new Vector2(cur.X, cur.Y));
            if (temp.X >= this.boundingRectangle.X
                && temp.X <= (this.boundingRectangle.X + this.boundingRectangle.Width)
                && temp.Y >= this.boundingRectangle.Y
                && temp.Y <= (this.boundingRectangle.Y + this.boundingRectangle.Height)
                && this.isDeathClose())
            {
                this.IsHovered = true;
                // A click needs the button pressed now but not in the previous update, so holding
                // it down triggers at most once; the life state picks take or give.
                if (mouse.IsOnObject(this)
                    && cur.LeftButton.Equals(ButtonState.Pressed)
                    && !prev.LeftButton.Equals(ButtonState.Pressed))
                {
                    if (this.isAlive)
                    {
                        this.takeLifeFrom();
                    }
                    else
                    {
                        this.giveLifeTo();
                    }
                }
            }
            else
            {
                this.IsHovered = false;
            }
            // Stored after the click test so the next update compares against this frame.
            this.prev = cur;

            // While a transition plays, the current animation does not advance.
            if (this.transitionAnimation.Playing)
            {
                this.transitionAnimation.UpdateFrame((float)gameTime.ElapsedGameTime.TotalSeconds);
            }
            else if (this.currentAnimation != null)
            {
                this.currentAnimation.UpdateFrame((float)gameTime.ElapsedGameTime.TotalSeconds);
            }


            if (level.CollisionChecker.CheckCollisionWithDoor(this))
            {
                // Living non-player objects vanish at an open door; the player and dead objects
                // stay.
                if(!(this is Player) && level.door.IsOpen() && isAlive)
                {
                    Destroy();
                }
            }

           
        }


        /// <summary>
        /// Raises SatisfiedChanged with this object as sender when anyone has subscribed.
        /// </summary>
        public void OnSatisfiedChanged(bool newSatisfied)
        {
            if (SatisfiedChanged != null)
            {
                SatisfiedChanged(this, newSatisfied);
            }
        }

        /// <summary>
        /// Raises HoveredChanged the same way.
        /// </summary>
        public void OnHoveredChanged(bool newHovered)
        {
            if (HoveredChanged != null)
            {
                HoveredChanged(this, newHovered);
            }
        }

        // special rendering changes because we need to draw power animations
        public override void DrawObject()
        {
            // Without a configured transition the default one is drawn as an overlay below.
            if (this.transitionAnimation.Playing && this.stateInfoTransition != null && this.stateInfoTransition.overrideTransition)
            {
                this.level.spriteBatch.Draw(this.transitionAnimation.AnimatedTexture, level.camera.WorldToCamera(this.Position),
                    this.transitionAnimation.FrameRectangle, this.color, 0.0f,
                        Vector2.Zero, this.Scale * level.camera.Zoom, this.Effects, 0.0f
                );
            }
            else
            {
                if (this.currentAnimation == null)
                {
                    // Reached when neither a configured nor an alive or dead animation was ever
                    // assigned.
                    throw new Exception("trying to draw an animation where none exists");
                }

                this.level.spriteBatch.Draw(this.currentAnimation.AnimatedTexture, level.camera.WorldToCamera(this.Position),
                    this.currentAnimation.FrameRectangle, this.color, 0.0f,
                        Vector2.Zero, this.Scale * level.camera.Zoom, this.Effects, 0.0f
                );
                // The default transition is drawn over the object, scaled to cover it with some
                // margin and anchored 10 units below its bottom, centred horizontally. Example:
                // with no renderOffset, a 100 by 200 bounding rectangle and a 50 by 50 frame give
                // factor 1.2 times max(2, 4) = 4.8, a 240 by 240 overlay whose top sits at bottom
                // + 10 - 240 and left at centre X - 120.
                if (this.transitionAnimation.Playing)
                {
                    Rectangle? rect;
                    Texture2D source;
                    float factor;
                    if (renderOffset == null)
                    {
                        rect = this.transitionAnimation.FrameRectangle;
                        source = this.transitionAnimation.AnimatedTexture;
                        factor = 1.2f * (float)Math.Max(((float)this.boundingRectangle.Width / (float)rect.Value.Width),
                            ((float)this.boundingRectangle.Height) / ((float)rect.Value.Height));
                    }
                    else
                    {
                        // With a renderOffset, its size drives the scale instead, with a larger
                        // 1.5 margin.
                        rect = this.transitionAnimation.FrameRectangle;
                        source = this.transitionAnimation.AnimatedTexture;
                        factor = 1.5f * (float)Math.Max(((float)this.renderOffset.Value.Width / (float)rect.Value.Width),
                            ((float)this.renderOffset.Value.Height) / ((float)rect.Value.Height));
                    }
                    Vector2 origin = new Vector2();
                    origin.Y = this.BoundingRectangle.Bottom + 10 - ((float)rect.Value.Height) * factor;
                    origin.X = this.BoundingRectangle.Center.X - ((float)rect.Value.Width) / 2 * factor;
                    this.level.spriteBatch.Draw(source, level.camera.WorldToCamera(origin),
                        rect, this.color, 0.0f,
                            Vector2.Zero, factor * level.camera.Zoom, this.Effects, 0.0f
                    );
                }
                
            }
        }
    }
}
