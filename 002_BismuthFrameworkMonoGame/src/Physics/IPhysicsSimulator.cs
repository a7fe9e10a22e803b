using System.Collections.Generic;

namespace Bismuth.Framework.Physics
{
	public interface IPhysicsSimulator
	{
		List<PhysicsBody> Bodies { get; }
	}
}
