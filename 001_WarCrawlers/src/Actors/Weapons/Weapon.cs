using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Settings;

namespace WarCrawlers.Actors.Weapons
{
	public class Weapon : Module
	{
		public Weapon()
		{
			ShootCount = 1;
		}

		/// <summary>
		/// Gets or sets the projectile.
		/// </summary>
		public Projectile Projectile { get; set; }

		/// <summary>
		/// The amount of projectiles to shoot per trigger.
		/// </summary>
		public int ShootCount { get; set; }

		/// <summary>
		/// The spawn offset of the shoot projectile.
		/// </summary>
		public float ShootSpread { get; set; }

		/// <summary>
		/// The amount of recoil in Kg's an emitter produces when shooting.
		/// </summary>
		public float ShootRecoil { get; set; }

		/// <summary>
		/// The minimal velocity a projectile can shoot with (pixels/second).
		/// </summary>
		public float MinShootVelocity { get; set; }

		/// <summary>
		/// The maximum velocity a projectile can shoot with (pixels/second).
		/// </summary>
		public float MaxShootVelocity { get; set; }

		/// <summary>
		/// The cast requires WeaponSettings or a subclass. Damage and Punch reach the projectile
		/// template only if Projectile was set before Setup, as ThunderJack does in LoadContent.
		/// </summary>
		public override void Setup(ModuleSettings settings)
		{
			base.Setup(settings);

			var weapon = (WeaponSettings)settings;
			ShootCount = weapon.Count;
			// Settings hold degrees, so 5.7 becomes about 0.0995 rad and 17.2 about 0.300 rad.
			ShootSpread = MathHelper.ToRadians(weapon.Spread);
			ShootRecoil = weapon.Recoil;
			MinShootVelocity = weapon.MinVelocity;
			MaxShootVelocity = weapon.MaxVelocity;

			if (Projectile != null)
			{
				Projectile.Damage = weapon.Damage;
				Projectile.Punch = weapon.Punch;
			}
		}

		/// <summary>
		/// Shoots a projectile based on the emitter settings.
		/// </summary>
		public void Shoot()
		{
			// Once a winner exists, confetti replaces firing and no recoil is applied.
			if (Owner.Scene.WinnerTeam != Team.None && ConfettiEmitter != null)
			{
				MainGame.SoundManager.GetCue("Confetti").Play();
				ConfettiEmitter.Emit();
				return;
			}

			for (int i = 0; i < ShootCount; i++)
			{
				// Each shot is a clone of the template, so the per-shot changes below never touch
				// Projectile itself.
				Projectile projectile = NodeTree.Clone(Projectile);
				projectile.Game = Game;
				projectile.Initialize();
				float offsetDirection = RandomHelper.Next(-ShootSpread, ShootSpread);
				float velocity = RandomHelper.Next(MinShootVelocity, MaxShootVelocity);
				Vector2 worldPosition = NodeTree.GetWorldPosition(this);
				float worldRotation = NodeTree.GetWorldRotation(this) + offsetDirection;
				projectile.Owner = Owner;
				projectile.Position = worldPosition;
				projectile.Body.Position = worldPosition;

				if (projectile.RotateToVelocity)
				{
					projectile.Rotation = worldRotation;
					projectile.Body.Rotation = worldRotation;
				}

				// Subtracting PiOver2 turns the node's rotation into its firing heading;
				// ApplyForce uses the opposite direction.
				projectile.Body.Velocity = new Polar2(velocity, worldRotation - MathHelper.PiOver2).ToVector2();
				// Clones inherit IsVisibleTimer, 50 ms by default, so new projectiles start
				// hidden.
				projectile.IsVisible = projectile.IsVisibleTimer <= 0;

				World.Add(projectile);
			}

			if (ShootRecoil > 0)
				ApplyForce(ShootRecoil);
		}
	}
}
