using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Particles
{
	/// <summary>
	/// One live particle; pooled and reused.
	/// </summary>
	public class Particle
	{
		public Vector2 Position;
		public Vector2 Velocity;
		public float Rotation;
		public float AngularVelocity;
		public float Age;
		public float Life;
	}
}
