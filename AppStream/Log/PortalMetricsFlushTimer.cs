/*
 * Wraps a System.Timers.Timer that calls the given action every intervalMs on a pool thread until
 * Stop; AutoReset keeps it repeating, and Dispose releases the timer.
 */
using System;
using System.Timers;

namespace AppStream.Log
{
    internal sealed class PortalMetricsFlushTimer : IPortalMetricsFlushTimer
    {
        private readonly Timer _timer;

        internal PortalMetricsFlushTimer(int intervalMs, Action onElapsed)
        {
            _timer = new Timer(intervalMs);
            // Elapsed fires on a pool thread, so if one callback outlasts the interval, two
            // callbacks can run at once.
            _timer.Elapsed += (sender, args) => onElapsed();
            _timer.AutoReset = true;
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
