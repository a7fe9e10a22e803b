namespace Gardalia.Mac
{
	/// <summary>
	/// The core's log: each level formats its message and hands it to the native application's
	/// log through the matching Facade call.
	/// </summary>
	public static class Logging
	{
		public static void LogError(string format, params object[] args)
		{
			Facade.LogError(Format(format, args));
		}

		public static void LogError(System.Exception e)
		{
			LogError("{0}", e);
		}

		public static void LogNormal(string format, params object[] args)
		{
			Facade.LogNormal(Format(format, args));
		}

		public static void LogVerbose(string format, params object[] args)
		{
			Facade.LogVerbose(Format(format, args));
		}

		public static void LogDetail(string format, params object[] args)
		{
			Facade.LogDetail(Format(format, args));
		}

		/// <summary>
		/// A message without arguments is logged as it is, so braces in it need no escaping.
		/// </summary>
		private static string Format(string format, object[] args)
		{
			return args == null || args.Length == 0 ? format : string.Format(format, args);
		}
	}
}
