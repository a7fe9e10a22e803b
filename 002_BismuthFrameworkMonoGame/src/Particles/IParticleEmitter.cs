using Bismuth.Framework.Composite;

namespace Bismuth.Framework.Particles
{
	public interface IParticleEmitter : INode
	{
		bool IsEnabled { get; set; }

		/// <summary>
		/// Milliseconds between two emits while enabled.
		/// </summary>
		int EmitRate { get; set; }

		IParticleSystem ParticleSystem { get; set; }

		void Emit();
	}
}
