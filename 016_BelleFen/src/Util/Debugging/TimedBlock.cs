using System;
using System.Diagnostics;

namespace BelleFen.Util.Debugging
{
	/// <summary>
	/// Measures the time spent in a using block; the name says what the block does.
	/// </summary>
	public sealed class TimedBlock : IDisposable
	{
		private readonly Stopwatch m_stopwatch = Stopwatch.StartNew();

		public TimedBlock( string name )
		{
			Name = name;
		}

		public string Name { get; private set; }

		public TimeSpan Elapsed { get { return m_stopwatch.Elapsed; } }

		public void Dispose()
		{
			m_stopwatch.Stop();
		}
	}
}
