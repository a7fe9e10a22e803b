using System;
using System.Threading;

namespace BelleFen.Util.Threading
{
	/// <summary>
	/// Stops a timer for the life of a using block, then arms it to fire once after the given time.
	/// </summary>
	public sealed class TimerPause : IDisposable
	{
		private readonly Timer m_timer;
		private readonly int m_dueTime;

		public TimerPause( Timer timer, int dueTime )
		{
			m_timer = timer;
			m_dueTime = dueTime;
			m_timer.Change( Timeout.Infinite, Timeout.Infinite );
		}

		public void Dispose()
		{
			try {
				m_timer.Change( m_dueTime, Timeout.Infinite );
			}
			catch ( ObjectDisposedException ) {
			}
		}
	}
}
