namespace Bismuth.Framework.Input
{
	public enum MouseButtons
	{
		Left,
		Middle,
		Right,
		XButton1,
		XButton2
	}
}
