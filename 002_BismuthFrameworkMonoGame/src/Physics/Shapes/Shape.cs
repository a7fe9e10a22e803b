namespace Bismuth.Framework.Physics.Shapes
{
	public abstract class Shape
	{
		/// <summary>
		/// The moment of inertia of the shape for a mass.
		/// </summary>
		public abstract float ComputeMomentOfInertia(float mass);
	}
}
