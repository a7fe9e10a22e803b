using System;

namespace Gardalia.Mac
{
	/// <summary>
	/// The native application that loads this library. Facade's and ResponseHandler's calls into
	/// native code hand on to it by name, with their arguments, and take back its answer.
	/// </summary>
	public interface INativeHost
	{
		object Call(string name, object[] args);
	}

	/// <summary>
	/// Holds the host the application registers at start. Until one is set, the calls do nothing
	/// and answer the default value.
	/// </summary>
	public static class NativeHost
	{
		public static INativeHost Current { get; set; }

		internal static void Call(string name, params object[] args)
		{
			Call<object>(name, args);
		}

		internal static T Call<T>(string name, params object[] args)
		{
			INativeHost host = Current;
			object result = host == null ? null : host.Call(name, args);
			if (result == null)
				return default(T);
			return result is T ? (T)result : (T)Convert.ChangeType(result, typeof(T));
		}
	}
}
