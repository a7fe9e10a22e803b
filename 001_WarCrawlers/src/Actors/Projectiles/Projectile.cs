using System;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Physics.Shapes;
using Microsoft.Xna.Framework;

namespace WarCrawlers.Actors.Projectiles
{
	/// <summary>
	/// Used as a template: Weapon.Shoot clones it once per shot, so any per-instance state must be
	/// carried over in CopyTo.
	/// </summary>
	public class Projectile : Actor
	{
		private IParticleEmitter _sparkEmitter;

		/// <summary>
		/// Gets or sets the game.
		/// </summary>
		public MainGame Game { get; set; }

		/// <summary>
		/// Gets or sets the owner.
		/// </summary>
		public WarCrawler Owner { get; set; }

		/// <summary>
		/// Determines the amount of damage this projectile does.
		/// </summary>
		public float Damage { get; set; }

		/// <summary>
		/// Determines the amount of punch this projectile does.
		/// </summary>
		public float Punch { get; set; }

		/// <summary>
		/// Determines whether this projectile does damage.
		/// </summary>
		public bool DoDamage { get; set; }

		/// <summary>
		/// Sets the timer for when the visibility turns true.
		/// </summary>
		public float IsVisibleTimer { get; set; }

		/// <summary>
		/// Allows this projectile to bounce off walls.
		/// </summary>
		public bool Bounce { get; set; }

		/// <summary>
		/// Rotates this projectile based on it's velocity.
		/// </summary>
		public bool RotateToVelocity { get; set; }

		/// <summary>
		/// If set to false overrides default collision with empty behaviour.
		/// </summary>
		public bool UseCustomCollision { get; set; }

		/// <summary>
		/// How many times this projectile checks for collision per update. Usefull for fast moving projectiles (lazers).
		/// </summary>
		public int CollisionCheckCount { get; set; }

		public Projectile()
		{
			// Keeps a new projectile hidden for its first 50 ms of updates.
			IsVisibleTimer = 50;
			Punch = 0;
			DoDamage = true;
			RotateToVelocity = true;
			CollisionCheckCount = 1;
		}

		/// <summary>
		/// Zero for any shape that is not a circle.
		/// </summary>
		public float Radius
		{
			get
			{
				var shape = Body.Shape as CircleShape;
				if (shape != null)
					return shape.Radius;
				return 0;
			}
		}

		public override void Initialize()
		{
			_sparkEmitter = NodeTree.Find< IParticleEmitter >(this, "SparkEmitter");
			base.Initialize();
		}

		public override void Update(GameTime gameTime)
		{
			// The physics body drives the node, so setting Position alone is overwritten on the
			// next update.
			Position = Body.Position;
			Rotation = Body.Rotation;

			if (IsVisibleTimer > 0)
				IsVisibleTimer -= (float) gameTime.ElapsedGameTime.TotalMilliseconds;

			IsVisible = IsVisibleTimer <= 0;
		}

		#region Cloning

		/// <summary>
		/// Clone this node and all the sub nodes.
		/// </summary>
		public override INode Clone()
		{
			var node = new Projectile();
			CopyTo(node);
			return node;
		}

		/// <summary>
		/// Copies all the members of this node to the target node.
		/// </summary>
		/// <remarks>
		/// When overriding this method in the derived class, ensure that you call the base class
		/// implementation in addition to copying any additional data from the object being cloned.
		/// </remarks>
		protected override void CopyTo(INode node)
		{
			base.CopyTo(node);

			// Only these fields, plus Actor's world and positions, carry over. Game is not copied,
			// which is why Shoot sets it, and flags such as Bounce or CollisionCheckCount come
			// from the new instance's constructor.
			var projectile = (Projectile)node;
			projectile.Owner = Owner;
			projectile.Damage = Damage;
			projectile.Punch = Punch;
			projectile.IsVisibleTimer = IsVisibleTimer;
		}

		#endregion

		/// <summary>
		/// Computes the amount of damage this projectile does.
		/// </summary>
		/// <returns></returns>
		public virtual float ComputeDamage()
		{
			return Damage; 
		}

		/// <summary>
		/// Computes this projectiles punch force.
		/// </summary>
		public virtual Vector2 ComputePunch()
		{
			// Uses the same heading convention as the firing velocity, so punch pushes along the
			// projectile's rotation.
			return new Polar2(Punch, WorldRotation - MathHelper.PiOver2).ToVector2(); 
		}

		/// <summary>
		/// Performs visual effects of destruction.
		/// </summary>
		public virtual void Destory()
		{
			// The spark emitter is found in Initialize; without it destruction shows no sparks.
			if (_sparkEmitter != null)
			{
				_sparkEmitter.Emit();
			}
		}
	}
}
