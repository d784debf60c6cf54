/*
 * Checks how AppStreamConfigurationManager turns user-entered connection and streaming settings
 * into normalised strings and into DCV enum values. Validate rewrites the properties in place. The
 * Get methods and the FromString helpers translate the strings to enums.
 */
using DcvWpf;
using ViewerApp;
using Xunit;

namespace Program.Tests.Viewer
{
    public class ViewerConfigurationTests
    {
        /// <summary>
        /// Each row pairs raw input with the expected result. In the first row SOCKS becomes
        /// socks5, UDP becomes auto and an AV-sync buffer of 35 becomes 30. In the second, ultra
        /// becomes smooth and an audio buffer of 25 becomes 30. In the third, pac becomes system
        /// and the buffers of 10 and 20 stay unchanged.
        /// </summary>
        [Theory]
        [InlineData("SOCKS", "UDP", "Sharp", 40u, 35u, "socks5", "auto", "sharp", 40u, 30u)]
        [InlineData("Direct", "QUIC", "ultra", 25u, 60u, "none", "quic", "smooth", 30u, 60u)]
        [InlineData("pac", "websocket", "SMOOTH", 10u, 20u, "system", "websocket", "smooth", 10u, 20u)]
        public void Validate_NormalisesTheConnectionAndStreamingSettings(
            string proxyType, string transport, string profile, uint audioBuffer, uint audioBufferAvSync,
            string expectedProxyType, string expectedTransport, string expectedProfile, uint expectedAudioBuffer, uint expectedAudioBufferAvSync)
        {
            var configuration = new AppStreamConfigurationManager
            {
                ProxyType = proxyType,
                Transport = transport,
                StreamingProfile = profile,
                AudioBufferTime = audioBuffer,
                AudioBufferTimeAVSync = audioBufferAvSync,
                PreferredH264Decoder = "DXVA2",
                ScalingMode = "NoScaling",
            };

            // Validate changes the object itself, so the assertions read the results back from the
            // same properties.
            configuration.Validate();

            Assert.Equal(expectedProxyType, configuration.ProxyType);
            Assert.Equal(expectedTransport, configuration.Transport);
            Assert.Equal(expectedProfile, configuration.StreamingProfile);
            Assert.Equal(expectedAudioBuffer, configuration.AudioBufferTime);
            Assert.Equal(expectedAudioBufferAvSync, configuration.AudioBufferTimeAVSync);
            // The decoder and scaling values are the same in every row and come back lower-cased.
            Assert.Equal("dxva2", configuration.PreferredH264Decoder);
            Assert.Equal("noscaling", configuration.ScalingMode);
        }

        [Fact]
        public void Settings_MapToTheDcvConnectionSettings()
        {
            ApplicationConfiguration configuration = new AppStreamConfigurationManager
            {
                ProxyType = "NTLM",
                PreferredH264Decoder = "D3D11VA",
                ScalingMode = "scaling",
                LosslessColorspace = "YUV_REC709",
                EnabledCodecs = "h264,LZ4",
            };

            Assert.Equal(ProxyTypeEnum.NTLM, configuration.GetProxyEnum());
            // No renderer was set on this configuration, and the mapping gives Auto.
            Assert.Equal(RendererType.Auto, configuration.GetRendererType());
            Assert.Equal(VideoDecoderType.D3D11VA, configuration.GetVideoDecoderType());
            Assert.Equal(ScalingMode.Scaling, configuration.GetScalingMode());
            Assert.Equal(Colorspace.Colorspace_YUV_Rec709, configuration.GetLosslessColorspace());
            // The two names in the comma list combine into one flags value.
            Assert.Equal(DisplayCodec.DCV_CODEC_H264 | DisplayCodec.DCV_CODEC_LZ4, configuration.GetEnabledCodecs());

            // An unknown codec anywhere in the list leaves the choice to DCV (no codec forced); so does no list.
            configuration.EnabledCodecs = "jpeg,vp9";
            Assert.Equal((DisplayCodec)0, configuration.GetEnabledCodecs());
            configuration.EnabledCodecs = null;
            Assert.Equal((DisplayCodec)0, configuration.GetEnabledCodecs());

            // The string helpers accept other spellings: native maps to NoScaling and socks to
            // Socks5.
            Assert.Equal(RendererType.Software, ConfigurationManagerExtension.RendererTypeFromString("Software"));
            Assert.Equal(ScalingMode.NoScaling, ConfigurationManagerExtension.ScalingModeFromString("native"));
            Assert.Equal(ProxyTypeEnum.Socks5, ConfigurationManagerExtension.ProxyTypeFromString("socks"));
        }
    }
}
