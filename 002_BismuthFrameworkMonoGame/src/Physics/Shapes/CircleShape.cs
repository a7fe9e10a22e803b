namespace Bismuth.Framework.Physics.Shapes
{
	public class CircleShape : Shape
	{
		public CircleShape(float radius)
		{
			this.Radius = radius;
		}

		public float Radius { get; set; }

		public override float ComputeMomentOfInertia(float mass)
		{
			return 0.5f * mass * this.Radius * this.Radius;
		}
	}
}
