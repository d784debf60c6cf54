/*
 * Declares every viewer option as a property with a default value, and tags each one with a
 * ConfigProperty attribute. The attribute records the section (Application, Connect, Options,
 * KeyboardShortcuts or Debug), the command-line option name and help text, and flags that say
 * whether the value can be saved to a connection file, loaded from the persistent store, or hidden
 * from command-line help. Code elsewhere finds options by reflection over these attributes;
 * LoadSetting, for example, uses the section as the storage key. Every option name that lacks a
 * trailing "=" belongs to a bool property. AppStreamConfigurationManager hides several of these
 * properties with registry-backed versions.
 */
using static AppStream.Constants;
using AppStream.Log;
using log4net;
using System;
using System.Collections.Generic;
namespace ViewerApp
{
    /// <summary>
    /// A new instance has only the initializer values, and Validate uses one as its source of
    /// fallbacks.
    /// </summary>
    public class ApplicationConfiguration
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationConfiguration));
        /// <summary>
        /// Backing field for SeamlessWindows, so that its setter can add side effects; it starts
        /// false without running them.
        /// </summary>
        private bool _seamlessWindows = false;
        /// <summary>
        /// Application-section entries have no command-line name and are only loaded from the
        /// persistent store.
        /// </summary>
        [ConfigProperty(ConfigType.Application, LoadableFromPersistentStore = true)]
        public string LatestOSDesktopLayout { get; set; }
        [ConfigProperty(ConfigType.Application, LoadableFromPersistentStore = true)]
        public string LatestSelectedMonitors { get; set; }

        //////// Connect section
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "host=", Description = "Specify the host to connect to", ConnectionFileSavable = true)]
        public string Host { get; set; }
        /// <summary>
        /// Defaults to 8443 when neither the command line nor a connection file sets it.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "port=", Description = "Specify the port to connect to", ConnectionFileSavable = true)]
        public uint Port { get; set; } = 8443;
        /// <summary>
        /// Validate passes this text through ProxyTypeFromString and stores the lowercased result,
        /// so "System" ends up as "system".
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "proxy-type=", Description = "Specify the proxy type (Http, NTLM, Socks5 or Socks, System, None or Direct)",ConnectionFileSavable = true,LoadableFromPersistentStore=true)]
        public string ProxyType { get; set; } = "system";
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "proxy-host=", Description = "Specify the proxy to use",ConnectionFileSavable = true,LoadableFromPersistentStore =true)]
        public string ProxyHost { get; set; }
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "proxy-port=", Description = "Specify the port of the proxy",ConnectionFileSavable = true,LoadableFromPersistentStore =true)]
        public uint ProxyPort { get; set; }
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "proxy-user=", Description = "Specify username for proxy authentication",ConnectionFileSavable = true, LoadableFromPersistentStore =true)]
        public string ProxyUser { get; set; }
        /// <summary>
        /// The proxy password can be saved to a connection file and loaded from the store, unlike
        /// the DCV Password below.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "proxy-password=", Description = "Specify password for proxy authentication",ConnectionFileSavable = true, LoadableFromPersistentStore =true)]
        public string ProxyPassword { get; set; }
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "web-url-path=", Description = "Specify the server web url path",ConnectionFileSavable = true)]
        public string WebUrlPath { get; set; }
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "session-id=", Description = "Specify the session id",ConnectionFileSavable=true)]
        public string SessionId { get; set; }
        /// <summary>
        /// The auth token has no ConnectionFileSavable flag, so it stays out of saved connection
        /// files.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "auth-token=", Description = "Specify the authentication token")]
        public string AuthToken { get; set; }
        /// <summary>
        /// "u|user=" gives the option a short and a long name.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "u|user=",Description = "Specify the username for DCV authentication",ConnectionFileSavable = true)]
        public string User { get; set; }
        /// <summary>
        /// Protected, so the reflection lookup in LoadSetting never finds it; outside code reaches
        /// it only through ReadAndCleanPass, which also blanks it.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "p|password=",Description = "Specify the password for DCV authentication")]
        protected string Password { get; set; }
        /// <summary>
        /// Zero by default, like QuicPort below, because neither has an initializer.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "web-port=", Description = "Specify the web (TCP) port")]
        public uint WebPort { get; set; }
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "quic-port=", Description = "Specify the quic (UDP) port")]
        public uint QuicPort { get; set; }
        /// <summary>
        /// Validate keeps "auto" or any name that parses as a DcvWpf.TransportType, and replaces
        /// anything else with this default.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "transport=",Description = "Specify the transport to use (auto, websocket or quic)", LoadableFromPersistentStore =true)]
        public string Transport { get; set; } = "auto";
        /// <summary>
        /// Comma-separated QUIC ALPN identifiers, listed in the order they are offered by default.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "enabled-quic-alpn-versions=", Description = "Specify the enabled QUIC application protocol versions (comma separated list)", CommandLineHidden = true)]
        public string EnabledQuicAlpnVersions { get; set; } = "Dqt10,Dqt02Draft,Dqt01Draft,Dcv20Basic";
        /// <summary>
        /// 768 * 1024 evaluates to 786432, and the send buffer below to 65536.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "udp-socket-receive-buffer-size=", Description = "Set the size of the receive buffer of the udp socket", CommandLineHidden = true)]
        public uint UdpSocketReceiveBufferSize { get; set; } = 768 * 1024;
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "udp-socket-send-buffer-size=", Description = "Set the size of the send buffer of the udp socket", CommandLineHidden = true)]
        public uint UdpSocketSendBufferSize { get; set; } = 64 * 1024;
        /// <summary>
        /// One of strict, accept-untrusted or ask-user; ask-user is the default.
        /// </summary>
        [ConfigProperty(ConfigType.Connect, CommandLineAttributeName = "certificate-validation-policy=", Description = "Certificate validation policy (strict, accept-untrusted, ask-user - default: ask-user)")]
        public string CertificateValidationPolicy { get; set; } = "ask-user";

        //////// Options section
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "adaptive-resize=", Description = "Enable adaptive resize (True, False)", LoadableFromPersistentStore = true)]
        public bool AdaptiveResize { get; set; } = true;
        /// <summary>
        /// A WxH string, such as the default 1024 by 768.
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "resolution=", Description = "Specify the initial resolution to be used (WxH)", LoadableFromPersistentStore =true)]
        public string Resolution { get; set; } = "1024x768";
        /// <summary>
        /// Validate lowercases "smooth" or "sharp" and replaces any other value with "smooth".
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "streaming-profile=", Description = "Specify the streaming profile (Smooth, Sharp)", LoadableFromPersistentStore =true)]
        public string StreamingProfile { get; set; } = "smooth";
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "multiwindow=", Description = "Use MultiWindow rendering mode (default: true, use MultiWindow)", CommandLineHidden = true)]
        public bool MultiWindow { get; set; }
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "seamless-windows", Description = "Start connection in seamless windows mode", CommandLineHidden = true)]
        public bool SeamlessWindows
        {
            get
            {
                return _seamlessWindows;
            }
            // Each assignment, even one that repeats the current value, updates the client mode on
            // AppStreamMetricHandler and logs which mode is starting.
            set
            {
                _seamlessWindows = value;
                AppStreamMetricHandler.SetClientMode(_seamlessWindows ? ClientMode.Seamless : ClientMode.Classic);
                Log.Info(_seamlessWindows ? "Starting seamless mode" : "Starting classic mode");
            }
        }
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "fullscreen", Description = "Start connection in fullscreen mode")]
        public bool Fullscreen { get; set; }
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "use-all-monitors", Description = "Use all monitors in fullscreen mode (valid only if starting connection in fullscreen)")]
        public bool UseAllMonitors { get; set; }
        /// <summary>
        /// Per its help text, when this is false, high color accuracy applies if the server
        /// supports it.
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "enable-yuv444-decoding", Description = "Enable YUV444 format decoding (Default: false). Notice that if the setting is disabled then enable-high-color-accuracy will take precedence in case the server supports it.")]
        public bool EnableYUV444Decoding { get; set; }
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "enable-high-color-accuracy", Description = "Enable high color accuracy (Default: false). Sets the high color accuracy server side. The feature is available since DCV 2022.0. To statically configure a server not supporting this feature, use enable-yuv444-decoding", LoadableFromPersistentStore = true, CommandLineHidden = true)]
        public bool EnableHighColorAccuracy { get; set; }
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "disable-screenshot", Description = "Disable screenshot (Default: false)")]
        public bool DisableScreenShot { get; set; }
        /// <summary>
        /// Validate passes this through LosslessColorspaceFromString and stores the lowercased
        /// result.
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "lossless-colorspace=", Description = "Specifies which colorspace to use for the lossless updates. The colorspaces are: rgb, yuv_rec601, yuv_rec709 (Default: rgb)")]
        public string LosslessColorspace { get; set; } = "rgb";
        /// <summary>
        /// Kept as a string here; AppStreamConfigurationManager hides it with a
        /// LosslessIndicatorState read from AppConfigurationManager.
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "data-loss-indicator=", Description = "Specifies the data loss indicator mode. Values: DISABLED, SHOW_ON_LOSSY, SHOW_ON_LOSSLESS (Default: DISABLED)")]
        public string DataLossIndicator { get; set; } = "DISABLED";
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "enable-fullscreen-grip", Description = "Enables the toolbar grip UI in fullscreen mode", LoadableFromPersistentStore = true)]
        public bool EnableFullscreenGrip { get; set; }
        /// <summary>
        /// When false, the viewer closes on disconnection instead of offering to reconnect.
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "prompt-reconnect=", Description = "If false the client will close on disconnection (Default: True)")]
        public bool PromptReconnect { get; set; } = true;
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "disable-qu", Description = "Disable quality updates", CommandLineHidden = true)]
        public bool DisableQU { get; set; }
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "redirect-smartcards=", Description = "Start redirection of all local smartcards once connected (Default: false)", LoadableFromPersistentStore =true)]
        public bool RedirectSmartcards { get; set; }

        /// <summary>
        /// The derived class hides this with a getter only, so through that type the value comes
        /// from AppConfigurationManager, and this default of true applies only through a base
        /// reference.
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "enable-printer-redirection=", Description = "Enables redirection of all local printers (Default: true)", CommandLineHidden = false)]
        public bool EnablePrinterRedirection { get; set; } = true;

        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "force-keyboard-combinations", Description = "Whether to enable behavior where CTRL+ALT+key inhibits key symbols", CommandLineHidden = true)]
        public bool ForceKeyboardCombinations { get; set; }
        /// <summary>
        /// Validate keeps only 10, 20, 40 or 60 and replaces any other value, including an explicit
        /// 30, with this default of 30.
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "audio-buffer-time=", Description = "Specify the audio playback buffer-time in ms (Default: 30 ms)", CommandLineHidden = true)]
        public uint AudioBufferTime { get; set; } = 30;
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "audio-buffer-time-avsync=", Description = "Specify the audio playback buffer-time when AVSync is active in ms (Default: 30 ms)", CommandLineHidden = true)]
        public uint AudioBufferTimeAVSync { get; set; } = 30;
        /// <summary>
        /// Declared among the options but filed under ConfigType.Debug, so LoadSetting uses the
        /// Debug section for it. Validate lowercases it and strips spaces.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "enabled-codecs=", Description = "Set enabled codecs (comma separated list of codecs)", CommandLineHidden=true)]
        public string EnabledCodecs { get; set; }
        /// <summary>
        /// Zero, the uninitialized value, means the server's frame length is used, per the help
        /// text.
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "audio-frame-length=", Description = "Specify the audio playback frame length in ms (Default: use server configuration)", CommandLineHidden = true)]
        public uint AudioFrameLength { get; set; }
        /// <summary>
        /// Measured in seconds, with a default of 5.
        /// </summary>
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "clipboard-timeout=", Description = "Sets the clipboard timeout interval in seconds that the viewer should wait for remote data (Default: 5 seconds)")]
        public uint ClipboardTimeout { get; set; } = 5;
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "auto-mouse-mode", Description = "Automatic switching between absolute and relative mouse modes based on mouse cursor visibility", CommandLineHidden = true)]
        public bool AutoMouseMode { get; set; }
        [ConfigProperty(ConfigType.Options, CommandLineAttributeName = "raw-mouse-input", Description = "Send high-precision raw mouse input in relative mode, bypassing speed and acceleration settings", CommandLineHidden = true)]
        public bool RawMouseInput { get; set; }

        //////// KeyboardShortcuts section
        [ConfigProperty(ConfigType.KeyboardShortcuts, CommandLineAttributeName = "fullscreen-keyboard-shortcut=", ConnectionFileAttributeName = "fullscreen", Description = "Configure a keyboard shortcut to toggle fullscreen mode (can be one of the functions keys F1-F24, possibly combined with shift)")]
        public string FullscreenKeyboardShortcut { get; set; } = "";
        /// <summary>
        /// Like the shortcut above, this empty default means no key is bound; connection files name
        /// it "fullscreen-all".
        /// </summary>
        [ConfigProperty(ConfigType.KeyboardShortcuts, CommandLineAttributeName = "fullscreen-all-keyboard-shortcut=", ConnectionFileAttributeName = "fullscreen-all", Description = "Configure a keyboard shortcut to toggle multi-monitor fullscreen mode (can be one of the functions keys F1-F24, possibly combined with shift)")]
        public string FullscreenMultimonitorKeyboardShortcut { get; set; } = "";

        //////// Debug section
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "console", Description = "Open console window", CommandLineHidden = true)]
        public bool Console { get; set; }
        /// <summary>
        /// The path is relative to the client folder, per the help text.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "log-file-name=", Description = "Specify the log file name, with path relative to client folder")]
        public string LogFileName { get; set; }
        /// <summary>
        /// The derived class hides this with a registry read that returns null when the value is
        /// absent, so this "warning" default is seen only through a base reference.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "log-level=", Description = "Specifies the log message verbosity level. The verbosity levels are: error, warning, info, debug and trace")]
        public string LogLevel { get; set; } = "warning";
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "metrics=", Description = "Set metrics reporters (comma separated list of reporter names between logfile,jsonlogfile)", CommandLineHidden = true)]
        public string Metrics { get; set; }
        /// <summary>
        /// Resolved to the local application data folder each time an instance is constructed.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "metrics-directory=",Description = "Specify the directory to store the metrics files (Default: localAppData)",CommandLineHidden =true)]
        public string MetricsDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "debug-layer", Description = "Activate rendering debug mode", CommandLineHidden = true)]
        public bool DebugLayer { get; set; }
        /// <summary>
        /// Hidden in the derived class by the ShowDebugWindow registry flag, which is read on every
        /// get.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "debug-window-visible", Description = "Make debug window visible", CommandLineHidden = true)]
        public bool DebugWindowVisible { get; set; }
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "skip-rendering", Description = "Deactivate display visualization", CommandLineHidden = true)]
        public bool SkipRendering { get; set; }
        /// <summary>
        /// Through the derived type, this base value is returned only while the
        /// HardwareRenderingEnabled registry flag is missing or true.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "renderer-type=", Description = "Select the renderer type to use (auto, software, hardware)", CommandLineHidden = true)]
        public string RendererType { get; set; } = "auto";
        /// <summary>
        /// Validate passes this through VideoDecoderTypeFromString and stores the lowercased
        /// result.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "preferred-h264-decoder=", Description = "Select the preferred H264 decoder to use (auto, software, d3d11va, dxva2)", CommandLineHidden = true)]
        public string PreferredH264Decoder { get; set; } = "auto";
        /// <summary>
        /// Validate passes this through ScalingModeFromString and stores the lowercased result.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "scaling-mode=", Description = "Select the scaling mode (noscaling, scaling)", CommandLineHidden = true)]
        public string ScalingMode { get; set; } = "scaling";
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "no-tearing", Description = "Ignore OS support for image tearing, always buffer full-frame images (eg, force basic vsync)", CommandLineHidden = true)]
        public bool NoTearing { get; set; }
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "custom-channels=", Description = "Set custom channels (comma separated list of channel names)", CommandLineHidden = true)]
        public string CustomChannels { get; set; }
        /// <summary>
        /// Zero by default, as no initializer is given; MaxRequestableResolution below is null by
        /// default.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "max-requestable-number-of-monitors=",Description = "Set the max number of monitors for a resize request",CommandLineHidden=true)]
        public uint MaxRequestableNumberOfMonitors { get; set; }
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "max-requestable-resolution=", Description = "Specify the max per-monitor resolution for a resize request (WxH)", CommandLineHidden = true)]
        public string MaxRequestableResolution{ get; set; }
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "enable-fs-redirection-ui", Description = "Enables the file system redirection ui", CommandLineHidden = true)]
        public bool EnableFsRedirectionUI { get; set; }
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "enable-seamless-windows-ui", Description = "Enables the file seamless windows feature and related ui", CommandLineHidden = true)]
        public bool EnableSeamlessWindowsUI { get; set; }
        /// <summary>
        /// The derived class hides this with a cached registry flag that defaults to false.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "enable-printer-auto-page-orientation", Description = "Enables the auto detection of landscape/portrait page orientation" , CommandLineHidden = true)]
        public bool EnablePrinterAutoPageOrientation { get; set; }
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "long-touch-to-right-click", Description = "Trigger a right click button event on long touch event", CommandLineHidden = true)]
        public bool LongTouchToRightClick { get; set; }
        /// <summary>
        /// Either none or smartcard, with none as the default.
        /// </summary>
        [ConfigProperty(ConfigType.Debug, CommandLineAttributeName = "client-authentication-certificates-filter=", Description = "Filters the list of certificates valid for client authentication (none, smartcard)", CommandLineHidden =true)]
        public string ClientAuthenticationCertificatesFilter { get; set; } = "none";

        /// <summary>
        /// A set, so repeated shortcuts are stored once; it is loaded from the persistent store as
        /// a list.
        /// </summary>
        [ConfigProperty(ConfigType.Application, LoadableFromPersistentStore = true)]
        public HashSet<string> ShortcutHistory { get; set; } = new HashSet<string>();
        /// <summary>
        /// Previously used user names, deduplicated by the set and loaded from the persistent store
        /// like ShortcutHistory.
        /// </summary>
        [ConfigProperty(ConfigType.Application, LoadableFromPersistentStore = true)]
        public HashSet<string> UsersHistory { get; set; } = new HashSet<string>();
    }
}
