using System;
using System.Diagnostics;

namespace Gardalia.Common
{
    /// <summary>
    /// A disposable stop watch. Use in using() statements to simply time them.
    /// </summary>
    public class DisposableStopwatch : IDisposable
    {
        private readonly Stopwatch _stopwatch;
        private Action<int> _onStop;

        public DisposableStopwatch(Action<int> onStop)
        {
            _onStop = onStop;
            _stopwatch = new Stopwatch();
            // Timing starts in the constructor, so the measured span runs from construction to
            // Dispose.
            _stopwatch.Start();
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            // Milliseconds are cast to int, which overflows past about 24.8 days. Each Dispose
            // call invokes the callback again.
            _onStop((int)_stopwatch.ElapsedMilliseconds);
        }
    }
}
