namespace Bismuth.Framework.Animations
{
	public enum AnimationState
	{
		Stopped,
		Playing,
		Completed,
		Finished = Completed
	}
}
