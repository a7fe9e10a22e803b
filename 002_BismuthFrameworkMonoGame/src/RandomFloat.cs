namespace Bismuth.Framework
{
	/// <summary>
	/// A float picked at random between Min and Max each time it is read.
	/// </summary>
	public class RandomFloat
	{
		public RandomFloat()
		{
		}

		public RandomFloat(float value)
			: this(value, value)
		{
		}

		public RandomFloat(float min, float max)
		{
			this.Min = min;
			this.Max = max;
		}

		public float Min { get; set; }
		public float Max { get; set; }

		public float GetValue()
		{
			return this.Min == this.Max ? this.Min : RandomHelper.Next(this.Min, this.Max);
		}
	}
}
