/*
 * Writes messages to a file through NLog. The constructor replaces NLog's process-wide
 * configuration with a single file target, so creating another instance resets any configuration
 * set elsewhere.
 */
using System;
using NLog;

namespace Tunnelizer.Core.Logging
{
	public class NLogLog : ILog
	{
		private readonly Logger logger;

		public NLogLog()
		{
			// Must run before GetLogger so the logger picks up the file target.
			Configure();
			logger = LogManager.GetLogger("Default");
		}

		private static void Configure()
		{
			var logConfig = new NLog.Config.LoggingConfiguration();
			var fileTarget = new NLog.Targets.FileTarget();
			logConfig.AddTarget("file", fileTarget);

			// A relative name, so the file lands in the process's current directory.
			fileTarget.FileName = "log.txt";
			fileTarget.Layout = "${date} ${message} ${exception:format=tostring}";

			// Sends Debug and higher from every logger name to the file.
			var rule1 = new NLog.Config.LoggingRule("*", LogLevel.Debug, fileTarget);
			logConfig.LoggingRules.Add(rule1);

			LogManager.Configuration = logConfig;
		}

		public void Info(string format, params object[] args)
		{
			logger.Info(format, args);
		}

		public void Error(Exception exception, string format, params object[] args)
		{
			// The formatted message and the exception go out as two separate entries.
			logger.Error(format, args);
			logger.Error(exception);
		}
	}
}
