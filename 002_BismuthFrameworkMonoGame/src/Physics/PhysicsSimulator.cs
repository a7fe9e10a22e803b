using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Physics
{
	/// <summary>
	/// Moves every free body by its velocities over the elapsed time.
	/// </summary>
	public class PhysicsSimulator : IPhysicsSimulator
	{
		public PhysicsSimulator()
		{
			this.Bodies = new List<PhysicsBody>();
		}

		public List<PhysicsBody> Bodies { get; private set; }

		public void Update(GameTime gameTime)
		{
			float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
			for (int i = 0; i < this.Bodies.Count; i++)
			{
				PhysicsBody body = this.Bodies[i];
				body.PreviousPosition = body.Position;
				if (!body.IsFixed)
				{
					body.Position += body.Velocity * dt;
					body.Rotation += body.AngularVelocity * dt;
				}
			}
		}
	}
}
