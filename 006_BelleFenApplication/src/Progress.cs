using System;

namespace BelleFen.Application
{
	/// <summary>
	/// Reports the progress of a long task to the user; each front end shows it its own way.
	/// </summary>
	public abstract class Progress : IDisposable
	{
		public abstract void SetProgress(int value);

		public abstract void SetProgress(string format, params object[] args);

		public abstract void SetProgress(int value, string format, params object[] args);

		public virtual void Dispose()
		{
		}
	}
}
