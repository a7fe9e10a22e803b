/*
 * Runs a spin-up gun. Holding the trigger raises a spin value by elapsed milliseconds up to a cap,
 * and the resulting fraction drives the spin animation rate and the pitch of a looping sound. Only
 * at full spin does Update call Execute, which fires one bullet per cooldown while the ammo
 * counter has rounds and ejects a shell. LoadContent must run before Setup, because Setup writes
 * into the ammo counter that LoadContent finds in the node tree.
 */
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;
using Bismuth.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Content;
using Bismuth.Framework.Primitives;
using Bismuth.Framework.Animations;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Settings;
using Bismuth.Framework.Audio;

namespace WarCrawlers.Actors.Weapons
{
    public class Minigun : Weapon
    {
        INode _shellEmitter = null;
        float _shootTimer = 0f;
        float _spinSpeed = 0f;
        float _maxSpinSpeed = 2000f;
        float _animationSpeed = 40f;
        float _soundPitch = 100f;
        ICue _spinCue = null;
        INode _flame = null;
        AmmoCounter _ammoCounter;

        public Minigun()
        {
            // Milliseconds between shots; Execute reloads the shot timer from this value after
            // each round.
            InitialCooldown = 50;
        }

        public Animation ShootAnimation
        {
            get;
            set;
        }

        public Animation SpinAnimation
        {
            get;
            set;
        }

        public Bullet Bullet
        {
            get;
            set;
        }

        public BulletShell BulletShell
        {
            get;
            set;
        }

        public override void LoadContent(IContentManager contentManager)
		{
			this.ShootAnimation = contentManager.Load<Animation>("Animations/Weapons/Minigun#Shoot", true);
			this.ShootAnimation.Bind(this);
			this.SpinAnimation = contentManager.Load<Animation>("Animations/Weapons/Minigun#Spin", true);
			this.SpinAnimation.Bind(this);
			this.SpinAnimation.Update(new Microsoft.Xna.Framework.GameTime());
			this.SpinAnimation.Play();
			this._flame = NodeTree.Find(this, "Flame");

			this.Bullet = contentManager.Load<Bullet>("Composites/Projectiles/Bullet", true);
			this.Bullet.IsVisibleTimer = 100f;
			Bismuth.Framework.Particles.ParticleEmitterTree.Bind(this.Bullet, Game.WarZoneScene.ParticleSystems);
			this._ammoCounter = NodeTree.Find<AmmoCounter>(this);
			// Defaults are 50 rounds and a reload time of 100. Setup replaces them with the values
			// from the settings.
			this._ammoCounter.Initialize();
			this._ammoCounter.Max = 50;
			this._ammoCounter.Count = 50;
			this._ammoCounter.ReloadTime = 100f;
			this.BulletShell = contentManager.Load<BulletShell>("Composites/Projectiles/BulletShell", true);
			this._shellEmitter = NodeTree.Find(this, "ShellEmitter");
			this.Projectile = this.Bullet;
		}

        public override void Setup(ModuleSettings settings)
        {
            base.Setup(settings);
            MinigunWeaponSettings wp = (MinigunWeaponSettings)settings;

            this._ammoCounter.Max = wp.Capacity;
            this._ammoCounter.Count = wp.Capacity; 
            this._ammoCounter.ReloadTime = wp.ReloadTime;

            // The spin cap comes from SpinUpDownTime. Since spin rises and falls by one per
            // elapsed millisecond, the cap equals the milliseconds of held trigger before firing,
            // and of release before the spin stops.
            this._maxSpinSpeed = wp.SpinUpDownTime;
            this._animationSpeed = wp.AnimationSpeed;
            this._soundPitch = wp.SoundPitch;
        }

        public override void StopCues()
        {
            if (this._spinCue != null)
            {
                this._spinCue.Stop();
                this._spinCue = null;
            }
        }

		/// <summary>
		/// A destroyed minigun ignores the trigger. Otherwise only the flag is set, and Update does
		/// the rest.
		/// </summary>
		public override void Trigger()
		{
			if (this.IsDestroyed)
			{
				return;
			}
			base.IsTriggerPressed = true;
		}

		public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
		{
			this.ShootAnimation.Update(gameTime);
			this.SpinAnimation.Update(gameTime);
			float milliseconds = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
			
            if (this._shootTimer > 0f)
			{
				this._shootTimer -= milliseconds;
			}
			
            if (base.IsTriggerPressed)
			{
				this._spinSpeed += milliseconds;
				if (this._spinSpeed > this._maxSpinSpeed)
				{
					this._spinSpeed = this._maxSpinSpeed;
				}
			}
			else
			{
				this._spinSpeed -= milliseconds;
				if (this._spinSpeed < 0f)
				{
					this._spinSpeed = 0f;
				}
			}
			
            // The spin fraction runs from 0 to 1. For example, with a cap of 2000, holding for 500
            // ms gives 0.25, so an animation speed of 40 plays the spin at 10 fps.
            float t = this._spinSpeed / this._maxSpinSpeed;
			this.SpinAnimation.Fps = t * _animationSpeed;
			
            // The looping sound is fetched once and afterwards only retuned. It is stopped and
            // released when spin reaches zero or the pause menu is open.
            if (this._spinSpeed > 0f && !Game.WarZoneScene.PauseMenu.IsOpen)
			{
				if (this._spinCue == null)
                {
					this._spinCue = MainGame.SoundManager.GetCue("Minigun");
					this._spinCue.Play();
				}
                
                this._spinCue.SetVariable("CustomPitch", t * this._soundPitch);
			}
			else
			{
				this.StopCues();
			}
			
            // At full spin Execute is called every frame. Its cooldown and ammo checks decide
            // whether a round actually leaves.
            if (this._spinSpeed == this._maxSpinSpeed)
			{
				this.ShootAnimation.Play();
				this.Execute();
			}
			
            // Ammo reloads automatically only while the trigger is released.
            this._ammoCounter.AutoReload = !IsTriggerPressed;

			base.Update(gameTime);
		}

		public override void Execute()
		{
			if (this._shootTimer <= 0f && this._ammoCounter.Count > 0)
			{
				this._ammoCounter.Count--;
				this.ShootAnimation.Reset();
				this.ShootAnimation.Play();
				// Each shot gives the flame a random scale between 1.5 and 2.5 and a random
				// vertical flip.
				this._flame.Scale = RandomHelper.Next(1.5f, 2.5f);
				this._flame.FlipY = ((RandomHelper.Next(0, 2) == 0) ? true : false);
				MainGame.SoundManager.GetCue("BigShot").Play();
				base.Shoot();
				this._shootTimer = base.InitialCooldown;
				// Each shot ejects a clone of the shell template from the ShellEmitter node.
				BulletShell bulletShell = NodeTree.Clone<BulletShell>(this.BulletShell);
                bulletShell.Shoot(this, this._shellEmitter);
			}
		}
    }
}
