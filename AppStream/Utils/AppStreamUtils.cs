using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;

namespace AppStream.Utils
{
    public static class AppStreamUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamUtils));

        // Portal and streaming hosts, as the SAML and extension-SSO checks name them (a portal may carry one label in front).
        private const string AppStreamDomainRegularExp =
            @"\A(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)?appstream2(?:-fips)?\.(?:[a-z0-9-]+\.)*(?:aws\.amazon\.com|amazonaws-us-gov\.com|sc2shome\.sgov\.gov|c2shome\.ic\.gov)\z";

        public static string GetClientVersion()
        {
            // With no entry assembly, this library's assembly is used. A missing version gives an
            // empty string.
            var assembly = Assembly.GetEntryAssembly() ?? typeof(AppStreamUtils).Assembly;
            return assembly.GetName().Version?.ToString() ?? string.Empty;
        }

        public static string GetAppStreamClientExePath()
        {
            return Environment.ProcessPath;
        }

        /// <summary>
        /// Hides the user name in a path before it is logged.
        /// </summary>
        public static string GetMaskedFilePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // The name is escaped so its characters match literally. Every case-insensitive
            // occurrence is masked, so C:\Users\<name>\a.log becomes C:\Users\*****\a.log.
            var userName = Environment.UserName;
            return string.IsNullOrEmpty(userName)
                ? path
                : Regex.Replace(path, Regex.Escape(userName), "*****", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The caller's pattern is used as given: case-sensitive, with no anchors added.
        /// </summary>
        public static bool IsValidDomain(string host, string domainRegularExp)
        {
            return !string.IsNullOrEmpty(host) && Regex.IsMatch(host, domainRegularExp);
        }

        public static bool IsValidUrl(string url)
        {
            // Only absolute http and https URLs pass. File, pack and relative strings do not.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        public static bool IsValidAppStreamDomain(string url)
        {
            // Only https passes. The pattern is anchored at both ends, so a streaming domain that
            // is only part of a longer host fails.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                   && uri.Scheme == Uri.UriSchemeHttps
                   && Regex.IsMatch(uri.Host, AppStreamDomainRegularExp, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Photon agents of this date and before expect the client to send ESC keys to the Windows logon screen.
        /// </summary>
        public const string PHOTON_AGENT_ESC_KEYS_EDGE_VERSION = "01-22-2019";

        /// <summary>
        /// Versions are dates such as 01-22-2019, parsed exactly with the invariant culture.
        /// </summary>
        private const string PhotonAgentVersionFormat = "MM-dd-yyyy";

        // A host name of two or more labels (letters, digits, inner hyphens), whose last label is not numeric.
        private const string DomainNameRegularExp =
            @"\A(?=.{1,253}\z)(?:(?!-)[a-z0-9-]{1,63}(?<!-)\.)+[a-z][a-z0-9-]{0,61}[a-z0-9]\z";

        // Hosts whose DNS TXT record named a streaming-service domain.
        private static readonly ConcurrentDictionary<string, bool> TrustedDomains = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// IT Admins may turn off the DNS TXT record lookup of access URLs (DnsQueryDisabled in the Local Machine registry).
        /// </summary>
        public static bool IsDnsQueryDisabled
        {
            get
            {
                try
                {
                    using var key = new AppStreamClientRegistryManager().OpenAppStreamClientLocalMachineSubkey();
                    // A missing key, or any value other than true or false (in any case), reads as
                    // false. A read error also leaves the lookup on.
                    return bool.TryParse(key?.GetValue("DnsQueryDisabled")?.ToString(), out var isDnsQueryDisabled) && isDnsQueryDisabled;
                }
                catch (Exception e)
                {
                    Log.Warn("Unable to read DnsQueryDisabled from Local Machine registry", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Whether the access URL, or the host name typed without a scheme, names a well-formed DNS domain.
        /// </summary>
        public static bool IsValidDomainName(string url)
        {
            var host = GetHostName(url);
            // A host that is not a well-formed name fails, such as an IP address (numeric last
            // label) or a single label. GetHostName yields the ASCII (punycode) form, so
            // internationalised names can match.
            return host != null && Regex.IsMatch(host, DomainNameRegularExp, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Whether the URL's host was found trusted by its DNS TXT record.
        /// </summary>
        public static bool IsUrlValidTrustedDomain(string url)
        {
            // The key is IdnHost, the form QueryDnsTxtRecordAsync stores, compared ignoring case.
            // This is false until a lookup in this process found the host trusted.
            return IsValidUrl(url) && TrustedDomains.ContainsKey(new Uri(url).IdnHost);
        }

        /// <summary>
        /// Whether the streaming instance's Photon agent is newer than the given agent version; unknown versions are not.
        /// </summary>
        public static bool isPhotonAgentVersionSupported(string agentVersion, string edgeVersion)
        {
            // The agent must be strictly newer: 01-23-2019 passes against 01-22-2019, and the same
            // date does not. Null or malformed input gives false. Only the agent version is
            // trimmed.
            return DateTime.TryParseExact(agentVersion?.Trim(), PhotonAgentVersionFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var agentDate)
                   && DateTime.TryParseExact(edgeVersion, PhotonAgentVersionFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var edgeDate)
                   && agentDate > edgeDate;
        }

        /// <summary>
        /// Whether the string is a WPF pack URI (an image shipped with the client).
        /// </summary>
        public static bool IsPackUri(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "pack";
        }

        // The oldest streaming server the viewer connects to (DCV versions are year.minor.build).
        private static readonly Version MinimumSupportedDcvVersion = new Version(2017, 0);

        /// <summary>
        /// Whether the streaming instance's DCV server is one the viewer can connect to; a version the portal does not report is not checked.
        /// </summary>
        public static bool IsDcvVersionSupported(string dcvVersion)
        {
            // When no version is reported, no check is made.
            if (string.IsNullOrWhiteSpace(dcvVersion))
            {
                return true;
            }

            // The first dotted number in the string is used, so "dcv-2017.1.1234" gives
            // 2017.1.1234, which is at least 2017.0. A string with no dotted number fails.
            var numbers = Regex.Match(dcvVersion, @"\d+(\.\d+){1,3}");
            return numbers.Success && Version.TryParse(numbers.Value, out var version) && version >= MinimumSupportedDcvVersion;
        }

        /// <summary>
        /// The endpoints the viewer can stream over: a transport the probes know (TCP or QUIC), a host, a port and the endpoint attributes.
        /// </summary>
        public static System.Collections.Generic.List<Api.Model.ExtendedDcvEndpoint> ValidateEndpoints(System.Collections.Generic.List<Api.Model.ExtendedDcvEndpoint> endpoints)
        {
            var supported = new System.Collections.Generic.List<Api.Model.ExtendedDcvEndpoint>();
            // A null list gives an empty result. Null entries fail the transport check and are
            // skipped.
            foreach (var endpoint in endpoints ?? new System.Collections.Generic.List<Api.Model.ExtendedDcvEndpoint>())
            {
                var transport = endpoint?.Transport?.ToUpperInvariant();
                // The transport is compared ignoring case.
                if (transport != "TCP" && transport != "QUIC")
                {
                    Log.Warn($"Skipping endpoint with unsupported transport: {endpoint}");
                    continue;
                }

                // The port must parse as a ushort: "443" passes, while "70000", "" and "-1" do
                // not.
                if (string.IsNullOrEmpty(endpoint.Hostname) || !ushort.TryParse(endpoint.Port, out _) || endpoint.AdditionalEndpointAttributes == null)
                {
                    Log.Warn($"Skipping incomplete endpoint: {endpoint}");
                    continue;
                }

                supported.Add(endpoint);
            }

            return supported;
        }

        /// <summary>
        /// Whether the access URL's host has a DNS TXT record that names a streaming-service domain,
        /// which makes the host a trusted domain for this run of the client.
        /// </summary>
        public static Task<bool> QueryDnsTxtRecordAsync(string url, CancellationToken cancellationToken)
        {
            // Each call uses a new LookupClient. The overload below takes the query so it can be
            // replaced.
            return QueryDnsTxtRecordAsync(url, new LookupClient(), cancellationToken);
        }

        internal static async Task<bool> QueryDnsTxtRecordAsync(string url, IDnsQuery dnsQuery, CancellationToken cancellationToken)
        {
            // Names that are not well-formed are never sent to DNS.
            if (!IsValidDomainName(url))
            {
                Log.Warn("Not querying DNS TXT record: the access url names no valid domain");
                return false;
            }

            var host = GetHostName(url);
            // DNS failures and cancellation are not caught here; they reach the caller.
            var response = await dnsQuery.QueryAsync(host, QueryType.TXT, QueryClass.IN, cancellationToken);
            // Every string of every TXT record counts. Each is read as a URL, or as a host given
            // the https scheme, and must be an https streaming-service domain.
            var isTrusted = response.Answers.TxtRecords().SelectMany(record => record.Text)
                .Any(text => IsValidAppStreamDomain(WithHttpsScheme(text)));
            if (isTrusted)
            {
                // Only positive answers are cached. A false result leaves an earlier entry in
                // place, and nothing here removes entries.
                TrustedDomains[host] = true;
            }

            Log.Info($"DNS TXT record of the access url names a streaming-service domain: {isTrusted}");
            return isTrusted;
        }

        private static string GetHostName(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            var text = WithHttpsScheme(url);
            return IsValidUrl(text) ? new Uri(text).IdnHost : null;
        }

        // A URL as typed, or a host name without a scheme, as an https URL.
        private static string WithHttpsScheme(string text)
        {
            text = text.Trim();
            // Text containing "://" is kept as it is, so a non-web scheme then fails IsValidUrl.
            return text.Contains("://") ? text : Uri.UriSchemeHttps + "://" + text;
        }

        public static void OpenUrlInLocalBrowserConsumeException(string url)
        {
            // Only http and https reach the shell. Otherwise the shell would start whatever
            // handles the scheme or file.
            if (!IsValidUrl(url))
            {
                Log.Warn("Not opening a non-web url in the local browser");
                return;
            }
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; in .NET
                // Core it defaults to false.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Log.Error("Failed to open url in local browser", e);
            }
        }
    }
}
