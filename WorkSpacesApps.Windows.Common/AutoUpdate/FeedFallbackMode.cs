namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    /// <summary>
    /// Fallback to the defined mode.
    /// </summary>
    public enum FeedFallbackMode
    {
        /// <summary>
        /// Alternate between urls.
        /// </summary>
        Alternate = 0,

        /// <summary>
        /// PrimaryThenFailover.
        /// </summary>
        PrimaryThenFailover = 1,
    }
}
