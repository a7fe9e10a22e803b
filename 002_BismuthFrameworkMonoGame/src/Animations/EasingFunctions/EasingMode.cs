namespace Bismuth.Framework.Animations.EasingFunctions
{
	/// <summary>
	/// Which end of the curve eases; the short and the long names mean the same.
	/// </summary>
	public enum EasingMode
	{
		In,
		Out,
		InOut,
		EaseIn = In,
		EaseOut = Out,
		EaseInOut = InOut
	}
}
