using System;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Physics.Shapes;

namespace WarCrawlers.Actors.Projectiles
{
	public class Lazer : Projectile
	{
		public Lazer()
		{
			// Base CopyTo overwrites Damage on clones, and Weapon.Setup sets it on the template.
			Damage = 0.5f;
			Body.Shape = new CircleShape(3);
			// CopyTo does not copy this, so clones get the value from this constructor.
			CollisionCheckCount = 4;
		}

		#region Cloning

		/// <summary>
		/// Clone this node and all the sub nodes.
		/// </summary>
		public override INode Clone()
		{
			// Constructs a Lazer so clones keep this type and its constructor settings.
			var node = new Lazer();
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

			var lazer = (Lazer)node;
		}

		#endregion
	}
}
