using System.Collections.Generic;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Content;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Primitives;
using Bismuth.Framework.Sprites;
using Microsoft.Xna.Framework;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Earthquakes;
using WarCrawlers.Settings;

namespace WarCrawlers.Actors
{
	/// <summary>
	/// Base for anything mounted on a crawler: health, cooldown-gated triggering, damage flash,
	/// smoke and destruction effects.
	/// </summary>
	public abstract class Module : Actor
	{
		private bool _didTrigger;
		private bool _canTrigger = true;

		/// <summary>
		/// Contains a list of all circles that are attached to this module.
		/// </summary>
		public List< CirclePrimitive > Circles = new List< CirclePrimitive >();

		/// <summary>
		/// Contains a list of all sprites that are attached to this modules.
		/// </summary>
		public List< Sprite > Sprites = new List< Sprite >();

		/// <summary>
		/// Damage flash. The timer starts at the damage taken and drains 0.01 per millisecond, so a
		/// 2-point hit tints sprites for 200 ms and a 15-point hit for 1500 ms.
		/// </summary>
		public float _damageTimer;
		public float _damageTimerTotal = 200;
		private float _initialHealthPoints;

		private float _initialHealthPoints10;
		private float _initialHealthPoints20;

		public Module()
		{
			ShowKeyBinding = true;
		}

		/// <summary>
		/// Gets the game.
		/// </summary>
		public MainGame Game { get; set; }

		/// <summary>
		/// Gets the crawler.
		/// </summary>
		public WarCrawler Owner { get; set; }

		/// <summary>
		/// Gets the buttons zero based action index like: A => 0, X => 1, B => 2, R1 => 3, R2 => 4.
		/// </summary>
		public int ActionIndex { get; set; }

		/// <summary>
		/// Gets or sets the health points.
		/// </summary>
		public float HealthPoints { get; set; }

		/// <summary>
		/// Gets or sets the price.
		/// </summary>
		public int Price { get; set; }

		/// <summary>
		/// Gets the amount of time that has to pass until the module can trigger again.
		/// </summary>
		public float Cooldown { get; private set; }

		/// <summary>
		/// Gets or sets the initial cool downd.
		/// </summary>
		public float InitialCooldown { get; set; }

		/// <summary>
		/// Gets or sets the trigger mode.
		/// </summary>
		public TriggerMode TriggerMode { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the trigger was pressed this update.
		/// </summary>
		public bool IsTriggerPressed { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this module is destroyed.
		/// </summary>
		public bool IsDestroyed { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the key binding shows in the interface.
		/// </summary>
		public bool ShowKeyBinding { get; set; }

		public IParticleEmitter DestroyEmitter { get; private set; }
		public IParticleEmitter SmokeEmitter { get; private set; }
		public IParticleEmitter ConfettiEmitter { get; private set; }

		public virtual void Setup(ModuleSettings settings)
		{
			Price = settings.Price;
			HealthPoints = settings.HealthPoints;
			_initialHealthPoints = HealthPoints;
			// Smoke thresholds at 25% and 50% of starting health; with 70 HP they are 17.5 and 35.
			_initialHealthPoints10 = HealthPoints*0.25f;
			_initialHealthPoints20 = HealthPoints*0.50f;
			InitialCooldown = settings.Cooldown;
			TriggerMode = settings.TriggerMode;
		}

		/// <summary>
		/// Triggers the weapons function.
		/// </summary>
		public virtual void Trigger()
		{
			if (IsDestroyed)
				return;

			IsTriggerPressed = true;
			_didTrigger = true;

			// Trigger must be called every frame the button is held, before Update. Update clears
			// IsTriggerPressed and uses _didTrigger to rearm single-shot mode.
			if (Cooldown > 0)
				return;

			Cooldown = InitialCooldown;

			// Single shot or auto?
			if (TriggerMode == TriggerMode.Auto)
				Execute();
			else
			{
				// Single mode fires once per press. _canTrigger comes back only after an Update in
				// whose frame Trigger was not called.
				if (_canTrigger)
				{
					Execute();
					_canTrigger = false;
				}
			}
		}

		public virtual void Execute() { }

		/// <summary>
		/// Updates the weapons.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			float dt = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

			// Counts down in milliseconds and may go below zero; the overshoot is dropped when
			// Trigger reloads InitialCooldown. At 60 fps a 200 ms cooldown takes 12 updates.
			if (Cooldown > 0)
				Cooldown -= dt;

			if (!_didTrigger)
				_canTrigger = true;

			_didTrigger = false;

			IsVisible = !IsDestroyed;

			if (_damageTimer > 0f)
			{
				// Decrease damageTimer.
				_damageTimer -= dt*0.01f;

				// Damages vignette effect.
				for (int i = 0; i < Sprites.Count; i++)
				{
					// t rises from 0 to 1 as the timer drains, fading the tint from pure red to
					// white.
					float t = 1f - (_damageTimer/_damageTimerTotal);
					var color = new Vector3(1, t, t);
					Sprites[i].Color = new Color(color);
				}
			}
			else
			{
				for (int i = 0; i < Sprites.Count; i++)
					Sprites[i].Color = Color.White;
			}

			#region Smoke emitter

			// Needs Owner to be set. Smoke is off above half health and once this module or its
			// owner is destroyed.
			if (SmokeEmitter != null)
			{
				if (IsDestroyed || Owner.IsDestroyed)
				{
					SmokeEmitter.IsEnabled = false;
				}
				else if (HealthPoints < _initialHealthPoints10)
				{
					SmokeEmitter.IsEnabled = true;
					SmokeEmitter.EmitRate = 25;
				}
				else if (HealthPoints < _initialHealthPoints20)
				{
					SmokeEmitter.IsEnabled = true;
					SmokeEmitter.EmitRate = 150;
				}
				else
				{
					SmokeEmitter.IsEnabled = false;
				}
			}

			#endregion

			// Cleared last, so a subclass has to read IsTriggerPressed before calling base.Update.
			IsTriggerPressed = false;
		}

		/// <summary>
		/// Sets the damage for the vignette effect.
		/// </summary>
		/// <param name="t"></param>
		private void SetDamage(float t)
		{
			_damageTimer = t;
			_damageTimerTotal = t;
		}

		/// <summary>
		/// Loads needed content.
		/// </summary>
		public virtual void LoadContent(IContentManager contentManager) { }

		/// <summary>
		/// Initializes
		/// </summary>
		public override void Initialize()
		{
			// Cleared first so repeated calls don't pile up duplicate collision circles.
			Circles.Clear();
			NodeTree.FindAll(this, Circles);
			NodeTree.FindAll(this, Sprites);
			// Emitters are found by node name and stay null when absent; every use checks for
			// null.
			DestroyEmitter = NodeTree.Find<IParticleEmitter>(this, "DestroyEmitter");
			SmokeEmitter = NodeTree.Find<IParticleEmitter>(this, "SmokeEmitter");
			ConfettiEmitter = NodeTree.Find<IParticleEmitter>(this, "ConfettiEmitter");
		}

		/// <summary>
		/// Applies a force to the crawler at the weapons world position.
		/// </summary>
		/// <param name="amount"></param>
		public void ApplyForce(float amount)
		{
			var position = NodeTree.GetWorldPosition(this);
			// Rotation plus PiOver2 is opposite to the firing heading Weapon.Shoot uses (rotation
			// minus PiOver2), so a positive amount pushes the crawler away from the shot.
			var direction = new Polar2(amount, NodeTree.GetWorldRotation(this) + MathHelper.PiOver2).ToVector2();
			Owner.Body.ApplyForceAtWorldPoint(position, direction);
		}

		public bool Collide(Projectile projectile)
		{
			// Friendly fire, hidden or destroyed modules, and destroyed owners never take hits.
			if (projectile.Owner.Team == Owner.Team || !IsVisible || IsDestroyed || Owner.IsDestroyed)
				return false;

			var position = projectile.Body.Position;
			float radius = projectile.Radius;

			// Only the first overlapping circle counts. The projectile is then removed, so it
			// cannot also hit another module.
			for (int x = 0; x < Circles.Count; x++)
			{
				CirclePrimitive circle = Circles[x];
				Vector2 circlePosition = circle.WorldPosition;
				float dist = (circle.Radius + radius)*(circle.Radius + radius);

				if (Vector2.DistanceSquared(position, circlePosition) < dist)
				{
					TakeDamage(projectile);
					projectile.Destory();
					projectile.World.Remove(projectile);
					return true;
				}
			}
			return false;
		}

		public void TakeDamage(Projectile projectile)
		{
			MainGame.SoundManager.GetCue("MetalHit").Play();

			float dam = projectile.ComputeDamage();
			HealthPoints -= dam;
			SetDamage(dam);
			Owner.Body.ApplyForceAtWorldPoint(projectile.WorldPosition, projectile.ComputePunch());

			// Strictly below zero, so a module left at exactly 0 HP survives. IsDestroyed makes
			// the explosion play only once.
			if (HealthPoints < 0 && !IsDestroyed)
			{
				MainGame.SoundManager.GetCue("Explosion").Play();

				if (DestroyEmitter != null)
				{
					DestroyEmitter.Emit();
				}

				// Screen shake needs Game; without it the module is destroyed with no shake.
				if (Game != null)
				{
					Game.WarZoneScene.EarthquakeManager.Push(new EarthquakeX(16));
					Game.WarZoneScene.EarthquakeManager.Push(new EarthquakeY(12));
				}

				IsDestroyed = true;
			}

			Owner.PlayerInput.Vibrator.RumbleLeft(0.7f, 500);
			Owner.PlayerInput.Vibrator.RumbleRight(0.7f, 500);
		}
	}
}
