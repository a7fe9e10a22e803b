/*
 * Forwards IRestoreLogger calls to Gardalia.Mac.Logging, passing format strings and arguments
 * through unchanged.
 */
using System;
using Gardalia.Restore.Interfaces;

namespace MacClient
{
	public class RestoreLogger : IRestoreLogger
	{
		public RestoreLogger()
		{
		}

		#region IRestoreLogger

		public void LogError(string messageFormat, params object[] args)
		{
			Gardalia.Mac.Logging.LogError(messageFormat, args);
		}

		public void LogError(Exception exception)
		{
			// Logs ToString rather than Message, so the stack trace and inner exceptions are kept.
			Gardalia.Mac.Logging.LogError(exception.ToString());
		}

		public void LogVerbose(string messageFormat, params object[] args)
		{
			Gardalia.Mac.Logging.LogVerbose(messageFormat, args);
		}

		#endregion
	}
}
