/*
 * Seams for log file handling. The environment supplies clocks, the process id, the client id, a
 * consent check, appender file lookup, a cancellable delay and logging shutdown. The uploader
 * posts a file using presigned S3 POST parameters and reports success as a bool. Metrics emits
 * counts and timed values tagged with a CloudWatch unit.
 */
using Amazon.CloudWatch;
using AppStream.Api.Model;
using log4net;
using log4net.Appender;
using System;
using System.Threading;
using System.Threading.Tasks;
using WorkSpacesApps.Windows.Common.Model;

namespace AppStream.Log
{
    internal interface IAppStreamLogFileEnvironment
    {
        DateTime Now { get; }
        DateTime UtcNow { get; }
        int ProcessId { get; }
        bool IsDiagnosticInfoCollectionAllowed();
        string GetClientId();
        string GetCurrentAppenderFile(string appenderName);
        /// <summary>
        /// Routing waits through the environment lets callers control delays as well as the clock.
        /// </summary>
        Task Delay(TimeSpan delay, CancellationToken cancellationToken);
        void ShutdownLogging();
    }

    internal interface IAppStreamLogFileUploader
    {
        Task<bool> Upload(
            string filePath,
            S3PresignedPostResponse uploadParameters,
            CancellationToken cancellationToken);
    }

    internal interface IAppStreamLogFileMetrics
    {
        void EmitCount(string metricName, double value);
        void EmitTime(string metricName, double value, StandardUnit unit);
    }

    internal interface IPortalMetricsFlushTimer : IDisposable
    {
        void Start();
        void Stop();
    }
}
