/*
 * Holds launch settings for the application and folds another instance's settings into them.
 */
namespace AppStream
{
    public class AppStreamApplicationConfiguration
    {
        public string ProtocolStreamingUrl { get; set; }
        public bool SkipFirstRun { get; set; }

        /// <summary>
        /// Only overrides: a blank source URL keeps the current one, SkipFirstRun can be switched
        /// on but never off, and a null source changes nothing.
        /// </summary>
        public void Merge(AppStreamApplicationConfiguration source)
        {
            if (source == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(source.ProtocolStreamingUrl))
            {
                ProtocolStreamingUrl = source.ProtocolStreamingUrl;
            }

            if (source.SkipFirstRun)
            {
                SkipFirstRun = true;
            }
        }
    }
}
