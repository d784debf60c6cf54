using System;
using DcvWpf;

namespace ViewerApp
{
    /// <summary>
    /// A value type, so assignment copies the fields, while the Proxy and string fields still share
    /// references.
    /// </summary>
    public struct PreSessionData
    {
        internal String Host;
        internal uint Port;
        internal uint WebPort;
        internal Proxy Proxy;
        internal String WebUrlPath;
        internal TransportType transport;
        internal String SessionID;
        internal String AuthToken;
        internal bool StartSeamless;
        internal IpVersion IpVersion;
        internal string ExtensionData;
    }
}
