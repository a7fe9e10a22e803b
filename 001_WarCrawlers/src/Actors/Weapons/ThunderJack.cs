/*
 * Runs a weapon with a limited magazine. LoadContent loads the shoot animation, the Bullet
 * projectile and the BulletShell, and finds the child AmmoCounter, so it must run before Setup,
 * which overwrites the counter's limits from AmmoWeaponSettings. Each Execute spends one round and
 * fires through Weapon.Shoot.
 */
using Bismuth.Framework.Animations;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Content;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Sprites;
using Microsoft.Xna.Framework;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Settings;

namespace WarCrawlers.Actors.Weapons
{
	public class ThunderJack : Weapon
	{
		private AmmoCounter _ammoCounter;
		private INode _shellEmitter;
		public Animation ShootAnimation { get; set; }
		public Bullet Bullet { get; set; }
		public BulletShell BulletShell { get; set; }

		public override void LoadContent(IContentManager contentManager)
		{
			ShootAnimation = contentManager.Load<Animation>("Animations/Weapons/ThunderJack#Shoot");
			ShootAnimation.Bind(this);

			Bullet = contentManager.Load<Bullet>("Composites/Projectiles/Bullet");
			// Game must already be set, since the bullet's emitters are bound to the war zone
			// scene's particle systems.
			ParticleEmitterTree.Bind(Bullet, Game.WarZoneScene.ParticleSystems);

			_ammoCounter = NodeTree.Find<AmmoCounter>(this);
			_ammoCounter.Initialize();
			_ammoCounter.Max = 25;
			_ammoCounter.Count = 25;
			_ammoCounter.ReloadTime = 100;

			BulletShell = contentManager.Load<BulletShell>("Composites/Projectiles/BulletShell");
			_shellEmitter = NodeTree.Find(this, "ShellEmitter");

			Projectile = Bullet;
		}

		public override void Setup(ModuleSettings settings)
		{
			base.Setup(settings);

			var ammoWeapon = (AmmoWeaponSettings)settings;
			_ammoCounter.Max = ammoWeapon.Capacity;
			_ammoCounter.Count = ammoWeapon.Capacity;
			_ammoCounter.ReloadTime = ammoWeapon.ReloadTime;
		}

		public override void Update(GameTime gameTime)
		{
			ShootAnimation.Update(gameTime);
			// This must run before base.Update, which clears IsTriggerPressed; the magazine
			// refills only on updates where the trigger was not pressed.
			_ammoCounter.AutoReload = !IsTriggerPressed;
			base.Update(gameTime);
		}

		public override void Trigger()
		{
			base.Trigger();
		}

		public override void Execute()
		{
			// With the counter at zero nothing fires, even though Trigger has already restarted
			// the cooldown. Once a winner team is set, Shoot may emit confetti instead, yet a
			// round is still spent.
			if (_ammoCounter.Count > 0)
			{
				_ammoCounter.Count--;

				MainGame.SoundManager.GetCue("BigShot").Play();
				ShootAnimation.Reset();
				ShootAnimation.Play();
				Shoot();

				var bulletShell = NodeTree.Clone(BulletShell);
				bulletShell.Shoot(this, _shellEmitter);
			}
		}
	}
}
