namespace Bismuth.Framework.Animations.EasingFunctions
{
	public interface IEasingFunction
	{
		EasingMode EasingMode { get; set; }

		/// <summary>
		/// Maps a progress 0..1 onto the eased progress 0..1.
		/// </summary>
		float Ease(float t);

		/// <summary>
		/// The value between from and to at progress t.
		/// </summary>
		float Ease(float t, float from, float to);
	}
}
