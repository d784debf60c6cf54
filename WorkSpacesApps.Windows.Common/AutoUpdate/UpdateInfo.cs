namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    using System;

    /// <summary>
    /// Encapsulates the result of an update check, including the new version and download URL if available.
    /// </summary>
    internal class UpdateInfo
    {
        /// <summary>
        /// Gets a valid object that represents that no update is available.
        /// </summary>
        public static UpdateInfo None
        {
            // A new instance is built on every read instead of being cached, so a caller that sets
            // properties on the result cannot change what the next reader of None gets. Two reads
            // are never the same reference, so test IsAvailable rather than comparing against
            // None.
            get
            {
                // The result has IsAvailable false, Version null, DownloadUrl and DsaSignature as
                // empty strings, and every nullable policy value null, so readers of those values
                // must handle null.
                return new UpdateInfo();
            }
        }

        /// <summary>
        /// Gets or sets value indicating if update is available.
        /// </summary>
        public bool IsAvailable { get; set; }

        /// <summary>
        /// Gets or sets new version number.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Gets or sets download URL.
        /// </summary>
        public string DownloadUrl { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the DSA signature that was returned from the service.
        /// </summary>
        public string DsaSignature { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets number of minutes between 0 and user's maximum start delay value configured within Users 
        /// Settings in the Clients UI.
        /// </summary>
        public int? MaxInitialDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the number of hours between current time and the 24 hour interval that will be used for the remainder of the day.
        /// </summary>
        public int? ExtendedCooldownHours { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds between checking for users processes exiting during update install.
        /// </summary>
        public int? ProcessWaitRetrySeconds { get; set; }

        /// <summary>
        /// Gets or sets the limit for download MBps.
        /// </summary>
        public int? DownloadRateLimitMBps { get; set; }

        /// <summary>
        /// Gets or sets the deployment batch.
        /// </summary>
        public int? DeploymentBatch { get; set; }
    }

    /// <summary>
    /// Failure event type.
    /// </summary>
    public enum DownloadFailureType
    {
        /// <summary>
        /// No failure.
        /// </summary>
        None = -1,

        /// <summary>
        /// Socket failure.
        /// </summary>
        SocketError = 0,

        /// <summary>
        /// Download request timout.
        /// </summary>
        RequestTimeout,

        /// <summary>
        /// HTTP server failure i.e 500 errors.
        /// </summary>
        HttpServerError,

        /// <summary>
        /// Server throttled our requests.
        /// </summary>
        HttpThrottled,

        /// <summary>
        /// Client side 400 error.
        /// </summary>
        HttpClientError,

        /// <summary>
        /// No disk space.
        /// </summary>
        DiskFullDuringWrite,

        /// <summary>
        /// Disk failure.
        /// </summary>
        DiskError,

        /// <summary>
        /// Could not open the created file during download due to access issues.
        /// </summary>
        FileAccessError,

        /// <summary>
        /// Server returned an unexpected response.
        /// </summary>
        InvalidResponse,

        /// <summary>
        /// Download was cancelled by a user or an external process.
        /// </summary>
        Cancelled,

        /// <summary>
        /// Unknown error.
        /// </summary>
        UnexpectedError,
    }

    /// <summary>
    /// Centralized policy values for downloads.
    /// </summary>
    public static class DownloadPolicy
    {
        /// <summary>
        /// Default max-delay for downloads in minutes.
        /// </summary>
        public const int DefaultDownloadMaxDelayMinutes = 360;

        /// <summary>
        /// The normal frequency in minutes that update checks will occur when no updates are available.
        /// </summary>
        public const int StandardUpdateCheckIntervalMinutes = 60;

        /// <summary>
        /// Replacing files while the product is running cannot be allowed.
        /// Check at 15 second intervals to see if all processes have shut down /uninstall.
        /// Setup will install files flagged as inuse on next reboot.
        /// </summary>
        public const int ProcessWaitRetryIntervalSeconds = 15;

        /// <summary>
        /// The frequency in hours of checking for updates when checks have fallen far behind current date.
        /// The usual reason for this is that users processes have remained running.
        /// </summary>
        public const int ExtendedUpdateCheckIntervalHours = 24;

        /// <summary>
        /// Maximum attempts for download to try before moving to alternate download location.
        /// </summary>
        public const int MaxRetryAttempts = 3;

        /// <summary>
        /// Base delay between retries in ms.
        /// </summary>
        public const int BaseRetryDelayMs = 30000;

        /// <summary>
        /// Default value for download speed cap during download process.
        /// </summary>
        public const int DefaultDownloadRateLimitMBps = 3;
    }

    /// <summary>
    /// Update check result enumeration.
    /// </summary>
    public enum UpdateCheckResult
    {
        /// <summary>
        /// Update was found and applied successfully.
        /// </summary>
        Success = 0,

        /// <summary>
        /// All update checks passed successfully but no newer version was available.
        /// </summary>
        NoUpdateAvailable = 1,

        /// <summary>
        /// Checks were skipped due to max initial delay or user skip.
        /// </summary>
        Skipped = 2,

        /// <summary>
        /// Checks that will be remade quickly to check for process issues.
        /// </summary>
        RetryShort = 3,

        /// <summary>
        /// Checks that will next occur at the standard 60 minute interval.
        /// </summary>
        RetryNormal = 4,

        /// <summary>
        /// Checks that will next occur 24 hours from now will be at the extended 24 hour cycle interval.
        /// </summary>
        RetryExtended = 5,

        /// <summary>
        /// The installed version is already the latest, or the update does not apply to this client.
        /// </summary>
        AlreadyLatest = 6,

        /// <summary>
        /// Another update check holds the lock.
        /// </summary>
        LockNotAcquired = 7,

        /// <summary>
        /// The update check failed with an exception.
        /// </summary>
        Exception = 8,
    }
}
