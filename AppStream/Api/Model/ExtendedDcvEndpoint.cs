/*
 * Describes one streaming endpoint returned with a session, along with its optional extra
 * attributes. ToString builds a log line with the host, transport, port, gateway type and IP
 * version. It leaves out GatewayAuthToken, the TCP host and port, and the attribute authToken.
 */
namespace AppStream.Api.Model
{
    public class ExtendedDcvEndpoint
    {
        public string Transport { get; set; }
        public string Hostname { get; set; }
        public string GatewayAuthToken { get; set; }
        public string Port { get; set; }
        public string TcpHostname { get; set; }
        public string TcpPort { get; set; }
        public string GatewayType { get; set; }
        public string IpVersion { get; set; }
        public AdditionalEndpointAttributes AdditionalEndpointAttributes { get; set; }

        public override string ToString()
        {
            // Each attribute part is added only when non-empty and carries its own trailing ", ".
            // With only routingPath "r1", the tail reads "AdditionalEndpointAttributes: [
            // routingPath:r1,  ]", and with no parts it reads "[  ]".
            string routingPathString = "";
            string wspConduitIdString = "";
            if (AdditionalEndpointAttributes != null)
            {
                if (!string.IsNullOrEmpty(AdditionalEndpointAttributes.routingPath))
                {
                    routingPathString = nameof(AdditionalEndpointAttributes.routingPath) + ":" +
                                        AdditionalEndpointAttributes.routingPath + ", ";
                }

                if (!string.IsNullOrEmpty(AdditionalEndpointAttributes.WSPConduitId))
                {
                    wspConduitIdString = nameof(AdditionalEndpointAttributes.WSPConduitId) + ":" +
                                         AdditionalEndpointAttributes.WSPConduitId + ", ";
                }
            }

            return $"{nameof(Hostname)}: {Hostname}, {nameof(Transport)}: {Transport}, " +
                   $"{nameof(Port)}: {Port}, " +
                   $"{nameof(GatewayType)}: {GatewayType}, {nameof(IpVersion)}: {IpVersion}, " +
                   $"{nameof(AdditionalEndpointAttributes)}: [ {routingPathString}{wspConduitIdString} ]";
        }
    }

    public class AdditionalEndpointAttributes
    {
        public string routingPath { get; set; }
        public string WSPConduitId { get; set; }
        public string authToken { get; set; }
    }
}
