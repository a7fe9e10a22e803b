using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tunnelizer.Core
{
	/// <summary>
	/// One-shot delay timer: each Start schedules a single callback after the period, so repeating
	/// requires calling Start again once the callback has run.
	/// </summary>
	public class ManualResetTimer
	{
		private readonly Action timerElapsedCallback;
		private readonly TimeSpan period;
		/// <summary>
		/// Replaced on each Start, so Cancel reaches only the most recent delay.
		/// </summary>
		private CancellationTokenSource tokenSource;
		/// <summary>
		/// Needed because a continuation added with ContinueWith runs whether or not the delay was
		/// canceled.
		/// </summary>
		private bool canceled;

		public ManualResetTimer(Action timerElapsedCallback, TimeSpan period)
		{
			this.period = period;
			this.timerElapsedCallback = timerElapsedCallback;
		}

		public void Start()
		{
			canceled = false;
			tokenSource = new CancellationTokenSource();
			Task.Delay(period, tokenSource.Token).ContinueWith(t =>
			{
				if (canceled)
					return;
				timerElapsedCallback();
			});
		}

		public void Cancel()
		{
			// The flag blocks the callback even when the continuation has already been queued.
			canceled = true;
			if (tokenSource != null)
				tokenSource.Cancel();
		}
	}
}
