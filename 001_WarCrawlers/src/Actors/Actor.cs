using System.Collections.Generic;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Physics;
using Microsoft.Xna.Framework;

namespace WarCrawlers.Actors
{
	public class Actor : Node
	{
		/// <summary>
		/// A list node made once per actor, so an actor sits in one LinkedList at a time. Adding it
		/// to a second list without removing it first throws.
		/// </summary>
		internal LinkedListNode<Actor> Node;

		public Actor()
		{
			// Each actor owns its body, so a clone gets a new body instead of sharing this one.
			Body = new PhysicsBody(this);
			Node = new LinkedListNode<Actor>(this);
		}

		/// <summary>
		/// Gets the body.
		/// </summary>
		public PhysicsBody Body { get; private set; }

		/// <summary>
		/// Gets or sets the world.
		/// </summary>
		public World World { get; set; }

		/// <summary>
		/// Initialize post-draw.
		/// </summary>
		public bool PostDraw { get; set; }

		/// <summary>
		/// Initializes the actor.
		/// </summary>
		public virtual void Initialize() { }

		/// <summary>
		/// Sounds stopped so this actor needs to prepare for that.
		/// </summary>
		public virtual void StopCues() { }

		/// <summary>
		/// Reacts to collisions.
		/// </summary>
		public virtual void Collision() { }

		#region Cloning

		/// <summary>
		/// Clone this node and all the sub nodes.
		/// </summary>
		public override INode Clone()
		{
			var node = new Actor();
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
			// Copies the world and both positions so a clone starts where the source is. Body
			// velocity and rotation are not copied here.
			base.CopyTo(node);

			var actor = (Actor)node;
			actor.World = World;
			actor.Body.Position = Body.Position;
			actor.Body.PreviousPosition = Body.PreviousPosition;
		}

		#endregion
	}
}
