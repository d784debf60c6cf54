/*
 * Holds an allowed origin string and a build flag as const values, which the compiler inlines into
 * every place that reads them.
 */
namespace AppStream.ExtensionSso
{
    internal static class ExtensionSsoOrigin
    {
        internal const string Allowed = "chrome-extension://EXTENSION_ID_PLACEHOLDER/";
        internal const bool IsDebugBuild = false;
    }
}
