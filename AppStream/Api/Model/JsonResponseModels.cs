/*
 * Defines plain shapes for JSON exchanged with the portal: key contexts for inbound and outbound
 * encryption, an end-session redirect, and an error message body.
 */
#nullable disable
using System.Collections.Generic;

namespace AppStream.Api.Model
{
    public class InboundEncryptionContext
    {
        public string inlineKey { get; set; }
        public Dictionary<string, string> keyContext { get; set; }
        public string kmsKeyArn { get; set; }
    }

    public class OutboundEncryptionContext
    {
        public string inlineKey { get; set; }
        /// <summary>
        /// Unlike the inbound form's string dictionary, outbound key context is an ordered list of
        /// entries.
        /// </summary>
        public List<KeyContextEntry> keyContext { get; set; }
        public string kmsKeyArn { get; set; }
    }

    public class EndSessionModel
    {
        public string RedirectUrl { get; set; }
    }

    public class ErrorResponse
    {
        /// <summary>
        /// GetErrorResponseMessageOrNull reads this field from an error response body.
        /// </summary>
        public string Message {  get; set; }
    }
}
