/*
 * Lets resource monitoring create a timer bound to a callback, read memory usage and emit counts.
 * The timer exposes Interval and Start and is disposable.
 */
using System;

namespace AppStream.Utils
{
    internal interface IAppStreamResourceMonitoringEnvironment
    {
        IAppStreamResourceMonitoringTimer CreateTimer(Action onElapsed);
        AppStreamMemoryUsage GetMemoryUsage();
        void EmitCount(string metricName, double metricValue);
    }

    internal interface IAppStreamResourceMonitoringTimer : IDisposable
    {
        double Interval { get; set; }

        void Start();
    }
}
