/*
 * Instance details attached to a session. ToLoggableString serializes the whole object to JSON and
 * returns "-" if serialization throws.
 */
using Newtonsoft.Json;
using System;

namespace AppStream.Api.Model
{
    public class SessionMetadata
    {
        public string PhotonAgentVersion { get; set; }
        public string Ec2InstanceType { get; set; }
        public bool Is2KResolutionSupported { get; set; }
        public bool DomainJoin { get; set; }
        public string DcvVersion { get; set; }

        public string ToLoggableString()
        {
            try
            {
                return JsonConvert.SerializeObject(this);
            }
            catch (Exception) { }

            return "-";
        }
    }
}
