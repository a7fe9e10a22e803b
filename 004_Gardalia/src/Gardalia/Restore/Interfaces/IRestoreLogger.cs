/*
 * Logging contract for restore code: errors as format strings or exceptions, plus verbose
 * messages.
 */
using System;

namespace Gardalia.Restore.Interfaces
{
	public interface IRestoreLogger
	{
		void LogError(string messageFormat, params object[] args);
		void LogError(Exception exception);

		void LogVerbose(string messageFormat, params Object[] args);
	}
}
