/*
 * Logging contract using composite format strings, with an exception attached to errors.
 */
using System;

namespace Tunnelizer.Core.Logging
{
	public interface ILog
	{
		void Info(string format, params object[] args);
		void Error(Exception exception, string format, params object[] args);
	}
}
