/*
 * Turns the text settings of ApplicationConfiguration into the enums and flags used for proxy,
 * renderer, decoder, scaling, colorspace and codec selection. Each Get extension reads one
 * configuration string and passes it to its matching FromString method. Matching ignores case
 * through ToLower. Unrecognised text falls back to a default value instead of throwing, but a null
 * string throws in every parser except EnabledCodecsFromString, which returns 0 for null or blank
 * input.
 */
namespace ViewerApp
{
    using DcvWpf;

    internal static class ConfigurationManagerExtension
    {
        /// <summary>
        /// "none" and "direct" both mean no proxy, and "socks" is an alias of "socks5". Any other
        /// text, including an empty string, selects System.
        /// </summary>
        internal static ProxyTypeEnum ProxyTypeFromString(string proxyType)
        {
            switch (proxyType.ToLower())
            {
                case "none":
                case "direct":
                    return ProxyTypeEnum.None;
                case "http":
                    return ProxyTypeEnum.Http;
                case "socks5":
                case "socks":
                    return ProxyTypeEnum.Socks5;
                case "ntlm":
                    return ProxyTypeEnum.NTLM;
                default:
                    return ProxyTypeEnum.System;
            }
        }

        internal static ProxyTypeEnum GetProxyEnum(this ApplicationConfiguration c)
        {
            return ProxyTypeFromString(c.ProxyType);
        }

        /// <summary>
        /// Only "software" and "hardware" are recognised, and everything else selects Auto.
        /// </summary>
        internal static RendererType RendererTypeFromString(string rendererType)
        {
            switch (rendererType.ToLower())
            {
                case "software":
                    return RendererType.Software;
                case "hardware":
                    return RendererType.Hardware;
                default:
                    return RendererType.Auto;
            }
        }

        internal static RendererType GetRendererType(this ApplicationConfiguration c)
        {
            return RendererTypeFromString(c.RendererType);
        }

        /// <summary>
        /// "software", "d3d11va" and "dxva2" are recognised, and anything else selects Auto.
        /// </summary>
        internal static VideoDecoderType VideoDecoderTypeFromString(string decoderType)
        {
            switch (decoderType.ToLower())
            {
                case "software":
                    return VideoDecoderType.Software;
                case "d3d11va":
                    return VideoDecoderType.D3D11VA;
                case "dxva2":
                    return VideoDecoderType.DXVA2;
                default:
                    return VideoDecoderType.Auto;
            }
        }

        internal static VideoDecoderType GetVideoDecoderType(this ApplicationConfiguration c)
        {
            return VideoDecoderTypeFromString(c.PreferredH264Decoder);
        }

        /// <summary>
        /// Scaling is enabled only for the exact word "scaling", and every other value means
        /// NoScaling.
        /// </summary>
        internal static ScalingMode ScalingModeFromString(string scalingMode)
        {
            return scalingMode.ToLower() switch
            {
                "scaling" => ScalingMode.Scaling,
                _ => ScalingMode.NoScaling
            };
        }

        internal static ScalingMode GetScalingMode(this ApplicationConfiguration c)
        {
            return ScalingModeFromString(c.ScalingMode);
        }

        /// <summary>
        /// Only the two YUV names are recognised, and every other value selects RGB.
        /// </summary>
        internal static Colorspace LosslessColorspaceFromString(string losslessColorspace)
        {
            return losslessColorspace.ToLower() switch
            {
                "yuv_rec601" => Colorspace.Colorspace_YUV_Rec601,
                "yuv_rec709" => Colorspace.Colorspace_YUV_Rec709,
                _ => Colorspace.Colorspace_RGB,
            };
        }

        internal static Colorspace GetLosslessColorspace(this ApplicationConfiguration c)
        {
            return ConfigurationManagerExtension.LosslessColorspaceFromString(c.LosslessColorspace);
        }

        /// <summary>
        /// Parses a comma-separated list and ORs one flag per recognised codec. For example,
        /// "h264,lz4" gives H264 | LZ4. Tokens are not trimmed, so "h264, lz4" produces " lz4",
        /// which is unrecognised. Any unrecognised or empty token, such as one from a trailing
        /// comma, makes the whole result 0.
        /// </summary>
        internal static DisplayCodec EnabledCodecsFromString(string enabledCodecs)
        {
            DisplayCodec res = 0;

            if (string.IsNullOrWhiteSpace(enabledCodecs))
                return res;

            foreach (string c in enabledCodecs.Split(new char[] { ',' }))
            {
                switch (c.ToLower())
                {
                    case "h264":
                        res |= DisplayCodec.DCV_CODEC_H264;
                        break;
                    case "jpeg":
                        res |= DisplayCodec.DCV_CODEC_JPEG;
                        break;
                    case "lz4":
                        res |= DisplayCodec.DCV_CODEC_LZ4;
                        break;
                    default: //If there is any error we skip all H264, JPEG and LZ4
                        return 0;
                }
            }
            return res;
        }

        internal static DisplayCodec GetEnabledCodecs(this ApplicationConfiguration c)
        {
            return ConfigurationManagerExtension.EnabledCodecsFromString(c.EnabledCodecs);
        }
    }
}
