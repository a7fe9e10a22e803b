using Microsoft.Xna.Framework;
using Bismuth.Framework.Physics.Shapes;

namespace Bismuth.Framework.Physics
{
	/// <summary>
	/// A rigid body: position and velocity in pixels (per second), rotation and angular velocity in
	/// radians (per second). Forces are impulses: they change the velocities at once.
	/// </summary>
	public class PhysicsBody
	{
		public Vector2 Position;
		public Vector2 PreviousPosition;
		public Vector2 Velocity;
		public float Rotation;
		public float AngularVelocity;
		public float Elasticity;
		public float Mass = 1f;
		public float MomentOfInertia = 1f;
		public bool IsFixed;

		public PhysicsBody(object owner)
		{
			this.Owner = owner;
		}

		public PhysicsBody(Shape shape)
		{
			this.Shape = shape;
		}

		public object Owner { get; private set; }
		public Shape Shape { get; set; }

		public void ComputeMomentOfInertia()
		{
			if (this.Shape != null)
			{
				this.MomentOfInertia = this.Shape.ComputeMomentOfInertia(this.Mass);
			}
		}

		public void ApplyForceAtWorldPoint(Vector2 point, Vector2 force)
		{
			if (this.IsFixed)
			{
				return;
			}
			this.Velocity += force / this.Mass;
			if (this.MomentOfInertia > 0)
			{
				this.AngularVelocity += MathUtil.Cross(point - this.Position, force) / this.MomentOfInertia;
			}
		}

		/// <summary>
		/// A force at a point given in the body's own (rotated) space.
		/// </summary>
		public void ApplyForceAtLocalPoint(Vector2 point, Vector2 force)
		{
			this.ApplyForceAtWorldPoint(this.Position + Vector2.Transform(point, Matrix.CreateRotationZ(this.Rotation)), force);
		}
	}
}
