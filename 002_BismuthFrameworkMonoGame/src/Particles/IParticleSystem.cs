using Microsoft.Xna.Framework;
using Bismuth.Framework.Sprites;

namespace Bismuth.Framework.Particles
{
	public interface IParticleSystem
	{
		/// <summary>
		/// Where the system takes its particles from and gives them back to.
		/// </summary>
		Pool<Particle> Pool { get; set; }

		/// <summary>
		/// Emits one burst of particles at a world position and direction.
		/// </summary>
		void Emit(Vector2 position, float rotation);

		void Update(GameTime gameTime);
		void Draw(ISpriteBatch spriteBatch);

		/// <summary>
		/// Removes every live particle.
		/// </summary>
		void Clear();
	}
}
