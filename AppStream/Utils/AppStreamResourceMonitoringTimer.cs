/*
 * Wraps a System.Timers.Timer so the monitor can start it, change its interval and dispose it;
 * each Elapsed event calls the given callback and ignores the event's sender and arguments.
 */
using System;
using System.Timers;

namespace AppStream.Utils
{
    internal sealed class AppStreamResourceMonitoringTimer : IAppStreamResourceMonitoringTimer, IDisposable
    {
        private readonly Timer timer;

        internal AppStreamResourceMonitoringTimer(Action onElapsed)
        {
            timer = new Timer();
            timer.Elapsed += (sender, args) => onElapsed();
        }

        public double Interval
        {
            get { return timer.Interval; }
            set { timer.Interval = value; }
        }

        public void Start()
        {
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
