/*
 * Supplies the real timer, the memory readings and the metric output that AppStreamResourceMonitor
 * runs against.
 */
using System;
using System.Diagnostics;
using AppStream.Log;

namespace AppStream.Utils
{
    internal sealed class AppStreamResourceMonitoringEnvironment : IAppStreamResourceMonitoringEnvironment
    {
        public IAppStreamResourceMonitoringTimer CreateTimer(Action onElapsed)
        {
            return new AppStreamResourceMonitoringTimer(onElapsed);
        }

        /// <summary>
        /// The private working set comes from the Process performance counter for the instance
        /// named after this process, and private bytes come from the Process object; both are
        /// disposed on return.
        /// </summary>
        public AppStreamMemoryUsage GetMemoryUsage()
        {
            using Process process = Process.GetCurrentProcess();
            using PerformanceCounter performanceCounter = new PerformanceCounter();
            performanceCounter.CategoryName = "Process";
            performanceCounter.CounterName = "Working Set - Private";
            performanceCounter.InstanceName = process.ProcessName;

            return new AppStreamMemoryUsage(
                performanceCounter.NextValue(),
                process.PrivateMemorySize64
            );
        }

        public void EmitCount(string metricName, double metricValue)
        {
            // Forwards the metric with null for the third argument.
            AppStreamMetricHandler.EmitCount(metricName, metricValue, null);
        }
    }
}
