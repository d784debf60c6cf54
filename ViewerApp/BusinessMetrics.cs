/*
 * Records how long a user waits for a stream. Init stores the start-streaming request and the time
 * it was made. The first OnStreamingStatusActive after that takes and clears the stored request,
 * then emits a start count and durations from the request and from the portal click. The stored
 * pair is guarded by one lock shared by both methods.
 */
using System;
using System.Collections.Generic;
using Amazon.CloudWatch;
using AppStream.Log;
using AppStream.Model;
using DcvWpf;
using log4net;

namespace ViewerApp
{
    /// <summary>
    /// Metrics of the user's way into a stream: from the start-streaming request (and the
    /// application click in the portal) to the first active stream of the session.
    /// </summary>
    public class BusinessMetrics
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BusinessMetrics));

        /// <summary>
        /// A single shared instance; the private constructor keeps callers on it.
        /// </summary>
        public static BusinessMetrics Instance { get; } = new BusinessMetrics();

        /// <summary>
        /// Guards _request and _requestTimeUtc so they are always set, read and cleared together.
        /// </summary>
        private readonly object _lock = new object();
        private StartStreamingRequest _request;
        private DateTime _requestTimeUtc;

        private BusinessMetrics()
        {
        }

        /// <summary>
        /// A later Init replaces any pending request and restarts the timer.
        /// </summary>
        public void Init(StartStreamingRequest request)
        {
            lock (_lock)
            {
                _request = request;
                _requestTimeUtc = DateTime.UtcNow;
            }
            Log.Info("Business metrics initialized for a new streaming request");
        }

        public void OnStreamingStatusActive(IDcvConnection connection)
        {
            StartStreamingRequest request;
            DateTime requestTimeUtc;
            lock (_lock)
            {
                request = _request;
                requestTimeUtc = _requestTimeUtc;
                // Once per streaming request.
                _request = null;
            }
            // Null when Init was never called or an earlier active status already used the
            // request, so each request is counted at most once.
            if (request == null)
            {
                return;
            }

            try
            {
                // The first flag that is set picks the session type: image builder, then app block
                // builder, then on-demand, else AlwaysOn. Protocol is null when the connection or
                // its info is missing.
                var dimensions = AppStreamMetricHandler.AddDimensions(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("SessionType", request.IsImageBuilder ? "ImageBuilder" : request.IsAppBlockBuilder ? "AppBlockBuilder" : request.IsOnDemand ? "OnDemand" : "AlwaysOn"),
                    new KeyValuePair<string, string>("MultiSession", request.IsMultiSession.ToString()),
                    new KeyValuePair<string, string>("Protocol", connection?.Info?.TransportType.ToString()),
                });

                AppStreamMetricHandler.EmitCount("Business.StreamingStarted", 1, dimensions);
                AppStreamMetricHandler.EmitTime("Business.StreamingRequestToActive", (DateTime.UtcNow - requestTimeUtc).TotalMilliseconds, StandardUnit.Milliseconds, dimensions);
                if (request.ApplicationClickTimeInUtc.HasValue)
                {
                    // The click time is in Unix milliseconds; a click at 1,000 with now at 4,500
                    // gives 3,500 ms.
                    double clickToActive = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - request.ApplicationClickTimeInUtc.Value;
                    AppStreamMetricHandler.EmitTime("Business.AppClickToActive", clickToActive, StandardUnit.Milliseconds, dimensions);
                }
            }
            catch (Exception e)
            {
                // Metric failures are logged, not thrown, so they never break the streaming status
                // handling.
                Log.Warn("Unable to emit business metrics", e);
            }
        }
    }
}
