/*
 * Adds nothing to CirclePrimitive. Position, radius and all behavior are inherited, so it differs
 * only as a type.
 */
using Bismuth.Framework.Primitives;
using Bismuth.Framework.Physics;
using Microsoft.Xna.Framework;
using Bismuth.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework.Physics.Constraints;
using Bismuth.Framework.Content;

namespace WarCrawlers.Physics
{
	public class Obstacle : CirclePrimitive
	{
	}
}
