using System;

namespace Bismuth.Framework.Animations.EasingFunctions
{
	public class SineEase : IEasingFunction
	{
		public EasingMode EasingMode { get; set; }

		public float Ease(float t)
		{
			switch (this.EasingMode)
			{
				case EasingMode.In:
					return 1f - (float)Math.Cos(t * Math.PI / 2);
				case EasingMode.Out:
					return (float)Math.Sin(t * Math.PI / 2);
				default:
					return (1f - (float)Math.Cos(t * Math.PI)) / 2f;
			}
		}

		public float Ease(float t, float from, float to)
		{
			return from + (to - from) * this.Ease(t);
		}
	}
}
