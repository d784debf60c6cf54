using System.Net;

namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    /// <summary>
    /// Immutable description of why a download failed. The two predicates below are disjoint, and a
    /// type may satisfy neither.
    /// </summary>
    public class DownloadFailureReason
    {
        public DownloadFailureType FailureType { get; }
        /// <summary>
        /// Null unless the caller supplies one. Non-HTTP failures typically leave it unset.
        /// </summary>
        public int? HttpStatusCode { get; }

        public DownloadFailureReason(DownloadFailureType failureType, int? httpStatusCode = null)
        {
            FailureType = failureType;
            HttpStatusCode = httpStatusCode;
        }

        /// <summary>
        /// Determines whether the failure is transient and subsequent CheckForUpdates
        /// should be allowed to attempt the download again.
        ///
        /// Transient failures: network timeouts, server 5xx, throttling.
        /// These may succeed on a subsequent check.
        /// </summary>
        public bool IsTransient()
        {
            // None counts as transient, so a reason without a failure type never blocks another
            // attempt.
            return FailureType == DownloadFailureType.None
                || FailureType == DownloadFailureType.RequestTimeout
                || FailureType == DownloadFailureType.HttpServerError
                || FailureType == DownloadFailureType.HttpThrottled;
        }

        /// <summary>
        /// Determines whether the failure should trigger an extended cooldown period.
        ///
        /// Triggers extended cooldown: HTTP client errors, disk errors, file access errors,
        /// invalid responses.
        ///
        /// Does NOT trigger extended cooldown: network timeouts, server errors, throttling.
        /// </summary>
        public bool RequiresExtendedCooldown()
        {
            // These are the only types that trigger the extended cooldown. Timeouts, 5xx responses
            // and throttling never do.
            return FailureType == DownloadFailureType.HttpClientError
                || FailureType == DownloadFailureType.DiskFullDuringWrite
                || FailureType == DownloadFailureType.DiskError
                || FailureType == DownloadFailureType.FileAccessError
                || FailureType == DownloadFailureType.InvalidResponse;
        }
    }
}
