/*
 * Periodically samples this process's memory use and reports it as two metrics in megabytes.
 * AppStreamResourceMonitor asks its environment for a timer bound to EmitResourceMetrics, and
 * StartResourceMonitoring starts that timer. On each tick the monitor reads the memory figures,
 * converts and rounds them, and emits them through the environment. Dispose ends the reporting by
 * disposing the timer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using log4net;

namespace AppStream.Utils
{
    /// <summary>
    /// Holds the two figures read in one sample; the working set is a double because it comes from
    /// a performance counter reading.
    /// </summary>
    internal readonly struct AppStreamMemoryUsage
    {
        internal AppStreamMemoryUsage(
            double privateWorkingSetBytes,
            long privateMemorySizeBytes
        )
        {
            PrivateWorkingSetBytes = privateWorkingSetBytes;
            PrivateMemorySizeBytes = privateMemorySizeBytes;
        }

        internal double PrivateWorkingSetBytes { get; }
        internal long PrivateMemorySizeBytes { get; }
    }

    public class AppStreamResourceMonitor : IDisposable
    {
        [SuppressMessage("Design", "CA1859")]
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamResourceMonitor));

        private bool disposed;
        private IAppStreamResourceMonitoringTimer monitoringTimer;
        private readonly Object disposeLock;
        private readonly IAppStreamResourceMonitoringEnvironment environment;

        public AppStreamResourceMonitor() : this(environment: new AppStreamResourceMonitoringEnvironment())
        {
        }

        internal AppStreamResourceMonitor(IAppStreamResourceMonitoringEnvironment environment)
        {
            this.environment = environment;
            disposeLock = new Object();
            monitoringTimer = environment.CreateTimer(EmitResourceMetrics);
        }

        public void StartResourceMonitoring()
        {
            monitoringTimer.Start();
        }

        private void EmitResourceMetrics()
        {
            // The timer starts with the System.Timers.Timer default interval of 100 ms, so the
            // first sample comes shortly after start, and the assignment below moves later ticks
            // to five minutes. Failures while reading or emitting are only logged, so they do not
            // escape the timer callback.
            try
            {
                // Emit resource metrics every 300 seconds.
                monitoringTimer.Interval = 300000;

                EmitMemoryMetrics(environment.GetMemoryUsage());
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to emit resource metrics.", ex);
            }
        }

        private void EmitMemoryMetrics(AppStreamMemoryUsage memoryUsage)
        {
            // Bytes are divided by 1,048,576 and rounded to two places; for example 1,572,864
            // bytes gives 1.5 and 1,234,567 bytes gives 1.1774, which rounds to 1.18.
            double workingSetSizePrivateMB = memoryUsage.PrivateWorkingSetBytes / (1024.0 * 1024.0);
            double privateMemorySizeMB = memoryUsage.PrivateMemorySizeBytes / (1024.0 * 1024.0);

            privateMemorySizeMB = Math.Round(privateMemorySizeMB, 2, MidpointRounding.AwayFromZero);
            workingSetSizePrivateMB = Math.Round(workingSetSizePrivateMB, 2, MidpointRounding.AwayFromZero);

            environment.EmitCount("ApplicationPrivateMemorySizeMB", privateMemorySizeMB);
            environment.EmitCount("ApplicationPrivateMemoryWorkingSetMB", workingSetSizePrivateMB);
        }

        public void Dispose()
        {
            // The lock and the flag make repeated or concurrent Dispose calls dispose the timer
            // only once.
            lock (disposeLock)
            {
                if (!disposed)
                {
                    monitoringTimer.Dispose();
                    disposed = true;
                }
            }
        }
    }
}
