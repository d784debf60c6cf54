/*
 * Groups relative API route paths as compile-time constants, plus two enums, RequestType and
 * UploadType, that classify upload parameter requests.
 */
namespace AppStream.Api
{
    internal static class PhotonPortalApiRoutes
    {
        public const string SpingRoute = "/api/sping";

        public const string CatalogRoute = "/api/catalog";
        public const string SessionRoute = "/api/session";
        public const string StackRoute = "/api/stack";
        public const string ThemeRoute = "/api/stack/theme";
        public const string FeedBackUrlRoute = "/api/session/feedbackUrl";
        public const string StorageConnectorsRoute = "/api/session/storageConnectors";
        public const string RegionalSettingsRoute = "/api/enduser/regionalSettings";

        /// <summary>
        /// Composite format string: string.Format with one argument such as "f1" yields
        /// "/api/fleet/f1/session".
        /// </summary>
        public const string FleetSessionEndpoint = "/api/fleet/{0}/session";
        public const string IbSessionEndpoint = "/api/ib/session";

        public const string CertificateEndpoint = "/api/certificate";

        public const string StaticExpireRoute = "/expire";
    }

    public enum RequestType
    {
        Root,
        DiagnosticLogs,
    }

    public enum UploadType
    {
        Log,
        CrashDump,
        Metric,
    }
}
