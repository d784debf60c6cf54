namespace WorkSpacesApps.Windows.Common.Model
{
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Upload type.
    /// </summary>
    public enum UploadType
    {
        /// <summary>
        /// Regular logs.
        /// </summary>
        [Display(Name = "log")]
        [FileExtension("log")]
        Log,

        /// <summary>
        /// Crash dumps.
        /// </summary>
        [Display(Name = "crash_dump")]
        [FileExtension("dmp")]
        CrashDump,

        /// <summary>
        /// Metrics.
        /// </summary>
        [Display(Name = "metric")]
        [FileExtension("log")]
        Metric,
    }
}
