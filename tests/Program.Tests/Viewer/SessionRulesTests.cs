/*
 * Tests session rules that come from the static client metadata: which sessions offer a reconnect,
 * and how a two-monitor layout reads as a resolution. The requests are static, so Dispose sets
 * both back to null after each test.
 */
using System;
using AppStream.Model;
using DcvWpf;
using Program.Tests.AppStream;
using ViewerApp;
using Xunit;

namespace Program.Tests.Viewer
{
    [Collection(AppStreamStaticState.Name)]
    public class SessionRulesTests : IDisposable
    {
        public void Dispose()
        {
            // xUnit disposes the class after each test. Nulling the static requests keeps one
            // test's session from carrying into the next.
            AppStreamClientMetadataFactory.StartStreamingRequest = null;
            AppStreamClientMetadataFactory.StartCatalogRequest = null;
        }

        [Fact]
        public void Reconnect_IsOfferedToBuilderAndNativeCatalogSessionsOnly()
        {
            AppStreamClientMetadataFactory.StartStreamingRequest = new StartStreamingRequest();
            Assert.False(AppStreamClientMetadataFactory.CanReconnect);

            AppStreamClientMetadataFactory.StartStreamingRequest = new StartStreamingRequest { IsAppBlockBuilder = true };
            Assert.True(AppStreamClientMetadataFactory.CanReconnect);

            AppStreamClientMetadataFactory.StartStreamingRequest = new StartStreamingRequest();
            // A catalog request with a fleet name makes reconnect available even though this
            // streaming request alone did not.
            AppStreamClientMetadataFactory.StartCatalogRequest = new StartCatalogRequest { FleetName = "fleet" };
            Assert.True(AppStreamClientMetadataFactory.CanReconnect);
        }

        [Fact]
        public void DisplayLayout_ReadsAsTheResolutionMenuItemItMatches()
        {
            // The monitors sit side by side: 1280 + 640 gives a width of 1920, and both are 1080
            // high, so the layout reads like the 1920 x 1080 menu item.
            var layout = new MonitorsLayout(new[]
            {
                new Monitor("left", 1280, 1080, 0, 0, true, 96),
                new Monitor("right", 640, 1080, 1280, 0, false, 96),
            });

            Assert.Equal(new DisplayResolution(1920, 1080).ToString(), layout.ToString());
        }
    }
}
