/*
 * Fans each log call out to every wrapped log, in the order they were passed to the constructor;
 * with no logs each call does nothing.
 */
using System;
using System.Collections.Generic;

namespace Tunnelizer.Core.Logging
{
	public class CompositeLog : ILog
	{
		private readonly List<ILog> logs = new List<ILog>();

		/// <summary>
		/// The same instance may be passed twice, in which case it receives each message twice.
		/// </summary>
		public CompositeLog(params ILog[] logs)
		{
			foreach (var log in logs)
				AddLog(log);
		}

		private void AddLog(ILog log)
		{
			logs.Add(log);
		}

		public void Info(string format, params object[] args)
		{
			foreach (var log in logs)
				log.Info(format, args);
		}

		public void Error(Exception exception, string format, params object[] args)
		{
			foreach (var log in logs)
				log.Error(exception, format, args);
		}
	}
}
