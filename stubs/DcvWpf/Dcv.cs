// Stand-in for the DCV streaming SDK: library entry point, logging hook, settings enums, proxies and endpoint probing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Quic;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DcvWpf
{
    public enum LogLevel { Error = 0, Warn = 1, Info = 2, Debug = 3, Trace = 4, Verbose = Trace }

    public delegate void LogHandlerCallback(DateTime time, LogLevel level, string domain, Exception exception, string message, params object[] parameters);

    public enum TransportType { WEBSOCKET, QUIC, WebSockets = WEBSOCKET }

    public enum IpVersion { AUTO, V4, V6 }

    public enum RendererType { Auto, Software, Hardware }

    public enum VideoDecoderType { Auto, Software, D3D11VA, DXVA2 }

    public enum Colorspace { Colorspace_RGB, Colorspace_YUV_Rec601, Colorspace_YUV_Rec709 }

    [Flags]
    public enum DisplayCodec { DCV_CODEC_H264 = 1, DCV_CODEC_JPEG = 2, DCV_CODEC_LZ4 = 4 }

    public enum LosslessIndicatorState { Disabled, ShowOnLossy, ShowOnLossless }

    public class LibraryInformation
    {
        public string ClientVersion { get; } = typeof(Dcv).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(Dcv).Assembly.GetName().Version?.ToString();
    }

    public class ProbeEndpoint
    {
        public ProbeEndpoint(string target, TransportType transport, IpVersion ipVersion)
        {
            Target = target;
            Transport = transport;
            IpVersion = ipVersion;
        }

        public string Target { get; }
        public TransportType Transport { get; }
        public IpVersion IpVersion { get; }
    }

    public class ProbeResult
    {
        internal ProbeResult(ProbeEndpoint endpoint, TimeSpan elapsed)
        {
            Target = endpoint.Target;
            Transport = endpoint.Transport;
            Elapsed = elapsed;
        }

        public string Target { get; }
        public TransportType Transport { get; }
        public TimeSpan Elapsed { get; }
    }

    public class Proxy
    {
        internal Proxy(IWebProxy webProxy) { WebProxy = webProxy; }

        public IWebProxy WebProxy { get; }
    }

    public static class ProxyFactory
    {
        public static Proxy NoProxy() => new Proxy(null);

        public static Proxy HttpProxy(string host, uint port, string user = null, string password = null) => Create("http", host, port, user, password);

        public static Proxy Socks5Proxy(string host, uint port, string user = null, string password = null) => Create("socks5", host, port, user, password);

        public static Proxy NTLMProxy(string host, uint port, string user = null, string password = null)
        {
            var proxy = Create("http", host, port, user, password);
            if (string.IsNullOrEmpty(user))
            {
                proxy.WebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            return proxy;
        }

        public static Proxy SystemProxy(Uri destination)
        {
            IWebProxy system = WebRequest.GetSystemWebProxy();
            if (system == null || system.IsBypassed(destination))
            {
                return NoProxy();
            }
            system.Credentials = CredentialCache.DefaultNetworkCredentials;
            return new Proxy(system);
        }

        private static Proxy Create(string scheme, string host, uint port, string user, string password)
        {
            var webProxy = new WebProxy($"{scheme}://{host}:{port}");
            if (!string.IsNullOrEmpty(user))
            {
                webProxy.Credentials = new NetworkCredential(user, password);
            }
            return new Proxy(webProxy);
        }
    }

    public static class Dcv
    {
        private static int _initialized;

        public static LogHandlerCallback LogHandler { get; set; }

        public static LibraryInformation LibraryInformation { get; } = new LibraryInformation();

        public static void Initialize()
        {
            if (Interlocked.Exchange(ref _initialized, 1) == 0)
            {
                Log(LogLevel.Info, null, "DCV library {0} initialized", LibraryInformation.ClientVersion);
            }
        }

        public static async Task<ProbeResult[]> ProbeEndpointsAsync(ProbeEndpoint[] endpoints, uint timeoutMs)
        {
            var probes = endpoints.Select(async endpoint =>
            {
                var started = DateTime.UtcNow;
                bool reachable = false;
                if (Reachability.TrySplitTarget(endpoint.Target, out string host, out int port))
                {
                    reachable = endpoint.Transport == TransportType.QUIC
                        ? await Reachability.QuicAsync(host, port, endpoint.IpVersion, null, false, (int)timeoutMs)
                        : await Reachability.TcpAsync(host, port, endpoint.IpVersion, (int)timeoutMs);
                }
                Log(LogLevel.Info, null, "Probe {0} over {1}: {2}", endpoint.Target, endpoint.Transport, reachable ? "reachable" : "unreachable");
                return reachable ? new ProbeResult(endpoint, DateTime.UtcNow - started) : null;
            });
            var results = await Task.WhenAll(probes);
            return results.Where(r => r != null).OrderBy(r => r.Elapsed).ToArray();
        }

        private const int ConnectTimeoutMs = 10000;

        public static async Task<IDcvConnection> ConnectAsync(DcvConfiguration configuration, CancellationToken cancellationToken = default)
        {
            if (configuration == null || string.IsNullOrEmpty(configuration.Host))
            {
                throw new ArgumentException("A host is required to connect", nameof(configuration));
            }
            var context = SynchronizationContext.Current;
            uint port = configuration.Transport == TransportType.QUIC ? configuration.Port : (configuration.WebPort != 0 ? configuration.WebPort : configuration.Port);
            string host = configuration.Host;
            var proxied = configuration.Proxy?.WebProxy?.GetProxy(new Uri($"https://{host}:{port}"));
            if (proxied != null && configuration.Transport != TransportType.QUIC && !proxied.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
            {
                host = proxied.Host;
                port = (uint)proxied.Port;
            }

            Log(LogLevel.Info, null, "Connecting to {0}:{1} over {2} (renderer {3}, decoder {4}, scaling {5}, lossless colorspace {6}, codecs {7})", host, port, configuration.Transport,
                configuration.Renderer, configuration.VideoDecoder, configuration.ScalingMode, configuration.LosslessColorspace, configuration.EnabledCodecs);
            cancellationToken.ThrowIfCancellationRequested();
            bool reachable = configuration.Transport == TransportType.QUIC
                ? await Reachability.QuicAsync(host, (int)port, configuration.IpVersion, null, false, ConnectTimeoutMs)
                : await Reachability.TcpAsync(host, (int)port, configuration.IpVersion, ConnectTimeoutMs);
            cancellationToken.ThrowIfCancellationRequested();
            if (!reachable)
            {
                Log(LogLevel.Warn, null, "Server {0}:{1} is not reachable", host, port);
                throw new ConnectionFailedException(ConnectionFailureReason.ServerUnreachable, $"The server {host}:{port} is not reachable");
            }

            var connection = new DcvConnection(configuration, context);
            connection.Open();
            return connection;
        }

        internal static void Log(LogLevel level, Exception exception, string message, params object[] parameters)
        {
            try
            {
                LogHandler?.Invoke(DateTime.Now, level, "DcvWpf", exception, message, parameters);
            }
            catch
            {
                // A faulty log handler must not break the library.
            }
        }
    }

    internal static class Reachability
    {
        internal static bool TrySplitTarget(string target, out string host, out int port)
        {
            host = null;
            port = 0;
            int colon = target?.LastIndexOf(':') ?? -1;
            if (colon <= 0 || !int.TryParse(target.Substring(colon + 1), out port))
            {
                return false;
            }
            host = target.Substring(0, colon).Trim('[', ']');
            return true;
        }

        // V4 keeps to IPv4; V6 allows both families, IPv6 first; AUTO takes the resolver's order.
        internal static async Task<IPAddress[]> ResolveAsync(string host, IpVersion ipVersion, CancellationToken token)
        {
            var family = ipVersion == IpVersion.V4 ? AddressFamily.InterNetwork : AddressFamily.Unspecified;
            var addresses = IPAddress.TryParse(host, out IPAddress literal) ? new[] { literal } : await Dns.GetHostAddressesAsync(host, family, token);
            addresses = addresses.Where(a => family == AddressFamily.Unspecified || a.AddressFamily == family).ToArray();
            return ipVersion == IpVersion.V6 ? addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetworkV6 ? 0 : 1).ToArray() : addresses;
        }

        internal static async Task<bool> TcpAsync(string host, int port, IpVersion ipVersion, int timeoutMs)
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                foreach (var address in await ResolveAsync(host, ipVersion, cts.Token))
                {
                    try
                    {
                        using var client = new TcpClient(address.AddressFamily);
                        await client.ConnectAsync(address, port, cts.Token);
                        return true;
                    }
                    catch (SocketException)
                    {
                        // Try the next address.
                    }
                }
                return false;
            }
            catch (Exception e) when (e is SocketException || e is OperationCanceledException)
            {
                return false;
            }
        }

        // With application protocols given, the server must accept one of them (and its certificate when checked);
        // without, any answer of the server to the handshake shows it is reachable.
        internal static async Task<bool> QuicAsync(string host, int port, IpVersion ipVersion, string[] alpn, bool checkCertificate, int timeoutMs)
        {
            if (!QuicConnection.IsSupported)
            {
                Dcv.Log(LogLevel.Warn, null, "QUIC is not supported on this system");
                return false;
            }
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                var addresses = await ResolveAsync(host, ipVersion, cts.Token);
                if (addresses.Length == 0)
                {
                    return false;
                }
                var protocols = (alpn != null && alpn.Length > 0 ? alpn : new[] { "dcv" }).Select(p => new SslApplicationProtocol(p.Trim())).ToList();
                var options = new QuicClientConnectionOptions
                {
                    RemoteEndPoint = new IPEndPoint(addresses[0], port),
                    DefaultCloseErrorCode = 0,
                    DefaultStreamErrorCode = 0,
                    ClientAuthenticationOptions = new SslClientAuthenticationOptions
                    {
                        TargetHost = host,
                        ApplicationProtocols = protocols,
                        RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => !checkCertificate || errors == SslPolicyErrors.None
                    }
                };
                await using var connection = await QuicConnection.ConnectAsync(options, cts.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (QuicException e) when (alpn == null && e.QuicError != QuicError.ConnectionRefused && e.QuicError != QuicError.ConnectionTimeout)
            {
                return true;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                return alpn == null;
            }
            catch (Exception e) when (e is QuicException || e is SocketException)
            {
                return false;
            }
        }
    }
}

namespace viewer
{
    using DcvWpf;

    public enum TransportType { QUIC, WEBSOCKET }

    public class Endpoint
    {
        public string Host { get; set; }
        public uint Port { get; set; }
        public string WebUrlPath { get; set; }
    }

    public static class Client
    {
        public static bool IsServerReachable(Endpoint endpoint, TransportType transport, string alpn, int timeoutMs, bool checkCertificate)
        {
            var alpnList = alpn?.Split(',', StringSplitOptions.RemoveEmptyEntries);
            return Task.Run(() => transport == TransportType.QUIC
                ? Reachability.QuicAsync(endpoint.Host, (int)endpoint.Port, IpVersion.AUTO, alpnList, checkCertificate, timeoutMs)
                : Reachability.TcpAsync(endpoint.Host, (int)endpoint.Port, IpVersion.AUTO, timeoutMs)).GetAwaiter().GetResult();
        }
    }
}
