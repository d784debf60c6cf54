/*
 * Covers static helpers in AppStreamUtils: host-name validation, the DNS TXT check that marks a
 * host as trusted, and the agent version comparison. The TXT test runs a one-shot UDP responder on
 * a loopback port and points a DnsClient LookupClient at it, with caching and retries turned off,
 * so the only answer comes from ServeTxtRecordOnceAsync. The check leaves state behind: after a
 * matching TXT record, IsUrlValidTrustedDomain becomes true for that host, and each row therefore
 * uses a host name of its own.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppStream.Utils;
using DnsClient;
using Xunit;

namespace Program.Tests.AppStream.Screens
{
    public class AppStreamUtilsTests
    {
        [Theory]
        [InlineData("streaming.example.com", true)]
        [InlineData("https://streaming.example.com/login?x=1", true)]
        [InlineData("localhost", false)]
        [InlineData("ftp://files.example.com", false)]
        [InlineData("   ", false)]
        public void IsValidDomainName_AcceptsOnlyWellFormedHostNames(string url, bool expected)
        {
            // As the rows show, a bare host and an https URL with a path and query are accepted,
            // while a dotless name, an ftp URL and blank text are rejected.
            Assert.Equal(expected, AppStreamUtils.IsValidDomainName(url));
        }

        [Fact]
        public async Task QueryDnsTxtRecord_RefusesInvalidNamesBeforeAnyLookup()
        {
            // No resolver at all: a lookup would throw.
            Assert.False(await AppStreamUtils.QueryDnsTxtRecordAsync("not a domain", null, CancellationToken.None));
        }

        [Theory]
        [InlineData("streaming1.example.com", "appstream2.euc-sso.us-west-2.aws.amazon.com", true)]
        [InlineData("streaming2.example.com", "https://appstream2.euc-sso.us-west-2.aws.amazon.com/", true)]
        [InlineData("streaming3.example.com", "portal.example.net", false)]
        public async Task QueryDnsTxtRecord_TrustsHostWhoseTxtRecordNamesTheService(string host, string txt, bool expected)
        {
            // Port 0 lets the system choose a port; the bound endpoint then becomes the lookup
            // client's only name server.
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var serving = ServeTxtRecordOnceAsync(server, txt);
            var client = new LookupClient(new LookupClientOptions(new NameServer((IPEndPoint)server.Client.LocalEndPoint))
            {
                UseCache = false,
                Retries = 0,
                Timeout = TimeSpan.FromSeconds(5)
            });

            // The host is not trusted before the lookup; afterwards the same host with a trailing
            // slash is trusted only if the TXT record matched.
            Assert.False(AppStreamUtils.IsUrlValidTrustedDomain("https://" + host));
            // The TXT value may be a bare host or an https URL with a trailing slash, but it must
            // name the service host used in the first two rows; portal.example.net does not.
            Assert.Equal(expected, await AppStreamUtils.QueryDnsTxtRecordAsync("https://" + host, client, CancellationToken.None));
            Assert.Equal(expected, AppStreamUtils.IsUrlValidTrustedDomain("https://" + host + "/"));
            // Awaiting the responder turns its timeout or any error into a test failure.
            await serving;
        }

        [Theory]
        [InlineData("01-23-2019", true)]
        [InlineData("01-22-2019", false)]
        [InlineData("2024.06.30", false)]
        public void IsPhotonAgentVersionSupported_OnlyForAgentsAfterTheEscKeysEdge(string agentVersion, bool expected)
        {
            // The two dash-formatted rows fall on either side of the edge version, and the dotted
            // form is not supported.
            Assert.Equal(expected, AppStreamUtils.isPhotonAgentVersionSupported(agentVersion, AppStreamUtils.PHOTON_AGENT_ESC_KEYS_EDGE_VERSION));
        }

        // Answers one query with a single TXT record.
        private static async Task ServeTxtRecordOnceAsync(UdpClient server, string txt)
        {
            // Waits at most ten seconds for the query, so a lookup that never arrives fails the
            // test instead of hanging.
            var received = await server.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var request = received.Buffer;
            // The question starts after the 12-byte DNS header. The loop skips each
            // length-prefixed label until the zero byte, and the 5 added afterwards covers that
            // zero byte plus the two-byte type and the two-byte class.
            var questionEnd = 12;
            while (request[questionEnd] != 0)
            {
                questionEnd += request[questionEnd] + 1;
            }
            questionEnd += 5;

            var text = Encoding.ASCII.GetBytes(txt);
            // The reply reuses the query's first two bytes as its id and then copies the question
            // unchanged, so the client can match the answer to its query.
            var response = new List<byte> { request[0], request[1], 0x81, 0x80, 0, 1, 0, 1, 0, 0, 0, 0 };
            response.AddRange(request[12..questionEnd]);
            // The single answer's data is the text preceded by a one-byte length. Its data length
            // is therefore the text length plus one, and both values must fit in a byte.
            response.AddRange(new byte[] { 0xC0, 0x0C, 0, 16, 0, 1, 0, 0, 0, 60, 0, (byte)(text.Length + 1), (byte)text.Length });
            response.AddRange(text);
            await server.SendAsync(response.ToArray(), response.Count, received.RemoteEndPoint);
        }
    }
}
