namespace Gardalia.Mac
{
	/// <summary>
	/// Debug checks of the Mac side; a failed check is logged as an error.
	/// </summary>
	public static class MacDebug
	{
		public static void DebugAssert(bool condition, string message)
		{
			if (!condition)
			{
				Logging.LogError("Assertion failed: {0}", message);
			}
		}
	}
}
