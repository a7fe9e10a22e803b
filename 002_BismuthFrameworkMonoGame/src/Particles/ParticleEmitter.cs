using Microsoft.Xna.Framework;
using Bismuth.Framework.Composite;

namespace Bismuth.Framework.Particles
{
	/// <summary>
	/// A node that emits bursts into its particle system at its world position: on Emit(), and
	/// every EmitRate milliseconds while enabled.
	/// </summary>
	public class ParticleEmitter : Node, IParticleEmitter
	{
		private float _elapsed;

		public ParticleEmitter()
		{
			this.EmitRate = 100;
		}

		public bool IsEnabled { get; set; }
		public int EmitRate { get; set; }
		public IParticleSystem ParticleSystem { get; set; }

		/// <summary>
		/// The name of the system <see cref="ParticleEmitterTree.Bind"/> gives this emitter.
		/// </summary>
		public string ParticleSystemName { get; set; }

		public void Emit()
		{
			if (this.ParticleSystem != null)
			{
				this.ParticleSystem.Emit(NodeTree.GetWorldPosition(this), NodeTree.GetWorldRotation(this));
			}
		}

		public override void Update(GameTime gameTime)
		{
			if (this.IsEnabled)
			{
				this._elapsed += (float)gameTime.ElapsedGameTime.TotalMilliseconds;
				if (this._elapsed >= this.EmitRate)
				{
					this._elapsed = 0;
					this.Emit();
				}
			}
			base.Update(gameTime);
		}

		protected override void CopyTo(INode node)
		{
			base.CopyTo(node);
			var emitter = (ParticleEmitter)node;
			emitter.IsEnabled = this.IsEnabled;
			emitter.EmitRate = this.EmitRate;
			emitter.ParticleSystem = this.ParticleSystem;
			emitter.ParticleSystemName = this.ParticleSystemName;
		}
	}
}
