/*
 * Formats messages and hands each line to a private WriteLine helper; errors add the exception's
 * type, message and stack trace when an exception is given.
 */
using System;

namespace Tunnelizer.Core.Logging
{
	public class SystemDiagnosticsLog : ILog
	{
		public SystemDiagnosticsLog()
		{
		}

		public void Info(string format)
		{
			WriteLine(format);
		}

		public void Info(string format, params object[] args)
		{
			WriteLine(string.Format(format, args));
		}

		public void Error(Exception exception, string format, params object[] args)
		{
			WriteLine("ERROR: {0}", string.Format(format, args));

			if (exception != null)
			{
				WriteLine("{0}: {1}", exception.GetType(), exception.Message);
				WriteLine(exception.StackTrace);
			}
		}

		private void WriteLine(string format, params object[] args)
		{
		}
	}
}
