namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Provides API for checking and downloading the client app updates.
    /// </summary>
    public interface IDesktopUpdateWorker
    {
        /// <summary>
        /// Checks if an application update is available.
        /// </summary>
        /// <param name="urls">Available urls for update checks.</param>
        /// <param name="fallbackMode">Fail over logic.</param>
        /// <param name="cancellationToken">CancellationToken.</param>
        /// <returns>Returns the <see cref="UpdateCheckResponse"/> response object.</returns>
        Task<UpdateCheckResponse> CheckForUpdates(string[] urls, FeedFallbackMode fallbackMode = FeedFallbackMode.Alternate, CancellationToken cancellationToken = default);
    }
}
