namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    /// <summary>
    /// Immutable result of an update check. A null override means the caller keeps its default
    /// interval.
    /// </summary>
    public class UpdateCheckResponse
    {
        public UpdateCheckResult Result { get; }

        /// <summary>
        /// If set, overrides the default 24hr extended cooldown interval.
        /// </summary>
        public int? ExtendedCooldownHours { get; }

        /// <summary>
        /// If set, overrides the default 15s retry interval when the app is running.
        /// </summary>
        public int? ProcessWaitRetrySeconds { get; }

        public UpdateCheckResponse(UpdateCheckResult result, int? extendedCooldownHours = null, int? processWaitRetrySeconds = null)
        {
            Result = result;
            ExtendedCooldownHours = extendedCooldownHours;
            ProcessWaitRetrySeconds = processWaitRetrySeconds;
        }
    }
}
