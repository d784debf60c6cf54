/*
 * Builds the file handler from its production parts: the upload service client, an S3 presigned
 * POST uploader, an environment backed by the system clock, configuration and log4net, and the
 * metric handler. The handler reads time, consent, client id and current appender files through
 * the environment, and posts each file through the uploader. The uploader reports success only for
 * HTTP 204 and returns false on other failures, so the handler's retry loop can try again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudWatch;
using AppStream.Api;
using AppStream.Api.Model;
using log4net;
using log4net.Appender;
using WorkSpacesApps.Windows.Common.Model;

namespace AppStream.Log
{
    internal static class AppStreamLogFileHandlerFactory
    {
        public static AppStreamLogFileHandlerCore CreateDefault()
        {
            return new AppStreamLogFileHandlerCore(
                new ClientInsightsApiClient(Properties.Settings.ClientInsightsApiEndpoint),
                new S3PresignedPostUploader(),
                new AppStreamLogFileEnvironment(),
                new AppStreamLogFileMetrics(),
                Constants.LogFileDir,
                Constants.MetricsDir,
                Constants.CrashDumpDir);
        }
    }

    internal sealed class AppStreamLogFileEnvironment : IAppStreamLogFileEnvironment
    {
        /// <summary>
        /// Local time, compared with FileInfo.CreationTime for retention; UtcNow is used for
        /// deadlines and temp file names.
        /// </summary>
        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;

        public int ProcessId => Environment.ProcessId;

        public bool IsDiagnosticInfoCollectionAllowed()
        {
            return AppConfigurationManager.Instance.IsDiagnosticInfoCollectionAllowed();
        }

        public string GetClientId()
        {
            return AppStreamClientIdFactory.GetClientId();
        }

        public string GetCurrentAppenderFile(string appenderName)
        {
            // Looks only at FileAppender instances in this assembly's repository; if no appender
            // has that name the result is null, which the handler treats as no current file.
            return LogManager.GetRepository(typeof(AppStreamLogFileEnvironment).Assembly).GetAppenders()
                .OfType<FileAppender>()
                .FirstOrDefault(appender => appender.Name == appenderName)?.File;
        }

        public Task Delay(TimeSpan delay, CancellationToken cancellationToken)
        {
            // Cancellation ends the wait with a TaskCanceledException, which leaves UploadFile's
            // retry loop.
            return Task.Delay(delay, cancellationToken);
        }

        public void ShutdownLogging()
        {
            // Closes the log4net appenders so their current files are released.
            LogManager.Shutdown();
        }
    }

    internal sealed class AppStreamLogFileMetrics : IAppStreamLogFileMetrics
    {
        public void EmitCount(string metricName, double value)
        {
            AppStreamMetricHandler.EmitCount(metricName, value);
        }

        public void EmitTime(string metricName, double value, StandardUnit unit)
        {
            AppStreamMetricHandler.EmitTime(metricName, value, unit);
        }
    }

    /// <summary>
    /// Posts a file to S3 with the presigned POST parameters: every field, then the file; S3 answers 204.
    /// </summary>
    internal sealed class S3PresignedPostUploader : IAppStreamLogFileUploader
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(S3PresignedPostUploader));
        /// <summary>
        /// One HttpClient shared by every upload.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        public async Task<bool> Upload(string filePath, S3PresignedPostResponse uploadParameters, CancellationToken cancellationToken)
        {
            var uploadParams = uploadParameters?.presignedUploadParams;
            if (string.IsNullOrEmpty(uploadParams?.url))
            {
                Log.Warn("No presigned upload parameters to upload with");
                return false;
            }

            // Cancellation passes through to the caller; any other error returns false, which lets
            // UploadFile retry.
            try
            {
                using var content = new MultipartFormDataContent();
                // S3 requires the file to be the last form field, so every policy field is added
                // first; a null value is sent as an empty string.
                foreach (var field in uploadParams.fields ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, string>>())
                {
                    content.Add(new StringContent(field.Value ?? string.Empty), field.Key);
                }

                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));

                using var response = await HttpClient.PostAsync(uploadParams.url, content, cancellationToken).ConfigureAwait(false);
                // Any other status, including other 2xx codes, counts as failure.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return true;
                }

                Log.Warn($"S3 upload answered {(int)response.StatusCode}");
                return false;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Log.Warn("S3 upload failed", ex);
                return false;
            }
        }
    }
}
