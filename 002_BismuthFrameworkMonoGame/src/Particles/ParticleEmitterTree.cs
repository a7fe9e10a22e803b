using System.Collections.Generic;
using Bismuth.Framework.Composite;

namespace Bismuth.Framework.Particles
{
	public static class ParticleEmitterTree
	{
		/// <summary>
		/// Gives every emitter of the tree the system named by its ParticleSystemName; names the
		/// dictionary doesn't hold are skipped.
		/// </summary>
		public static void Bind(INode node, IDictionary<string, IParticleSystem> particleSystems)
		{
			var emitter = node as ParticleEmitter;
			IParticleSystem particleSystem;
			if (emitter != null && emitter.ParticleSystemName != null && particleSystems.TryGetValue(emitter.ParticleSystemName, out particleSystem))
			{
				emitter.ParticleSystem = particleSystem;
			}
			for (int i = 0; i < node.Children.Count; i++)
			{
				Bind(node.Children[i], particleSystems);
			}
		}
	}
}
