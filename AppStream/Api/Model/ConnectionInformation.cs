/*
 * Carries the WebSocket URL, session id and auth token for a connection, and renders them as JSON
 * with the token blanked so the result can be logged.
 */
#nullable disable
using Newtonsoft.Json;
using System;

namespace AppStream.Api.Model
{
    public class ConnectionInformation
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ConnectionInformation));

        public string WebSocketUrl { get; set; }
        public string DcvConnectionAuthToken { get; set; }
        public string SessionId { get; set; }
        public string ToLoggableString()
        {
            try
            {
                // Round-tripping through JSON yields a separate copy, so blanking the token never
                // alters this instance.
                var clone = JsonConvert.DeserializeObject<ConnectionInformation>(JsonConvert.SerializeObject(this));
                // A null token stays null, so the logged text still shows whether a token was
                // present.
                if(clone.DcvConnectionAuthToken != null)
                {
                    clone.DcvConnectionAuthToken = "";
                }
                return JsonConvert.SerializeObject(clone);
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to get Loggable String", ex);
                // Any serialization failure is logged and yields a placeholder instead of an
                // exception.
                return "-";
            }
        }
    }
}
