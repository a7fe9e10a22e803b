namespace Bismuth.Framework.Animations
{
	public enum AnimationDirection
	{
		Forward,
		Backward
	}
}
