// Stand-in for the DCV streaming SDK: the connection, its factory settings, disconnects and custom (extension) channels.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DcvWpf
{
    /// <summary>
    /// Simulates a session connection with no server behind it. Open marks it connected and the
    /// static Active, switches the components on, and about 250 ms later, through Post on the
    /// captured UI context or the thread pool, starts the display and opens every registered custom
    /// channel if still connected; Close undoes this once and raises Disconnected. Custom channels
    /// add themselves to a static list when built and, with AutoConnect, open on the active
    /// connection. Channel sends and the gateway token refresher only write to the log.
    /// </summary>
    public interface IDcvConnection
    {
        IDisplayComponent Display { get; }
        IInputComponent Input { get; }
        IAudioComponent Audio { get; }
        IStreamingComponent Webcam { get; }
        IUsbComponent Usb { get; }
        IPrinterComponent Printer { get; }
        IInformationComponent Info { get; }
        IFileStorageComponent FileStorage { get; }
        IFileSystemRedirectionComponent FileSystemRedirection { get; }
        bool IsConnected { get; }
        string ClientExtensionData { get; set; }

        event EventHandler<DisconnectEventArgs> Disconnected;

        void ResetIdleTimeout();
        Task DisconnectAsync();
    }

    public class DcvConfiguration
    {
        public string Host { get; set; }
        public uint Port { get; set; }
        public uint WebPort { get; set; }
        public string WebUrlPath { get; set; }
        public TransportType Transport { get; set; } = TransportType.WEBSOCKET;
        public IpVersion IpVersion { get; set; } = IpVersion.AUTO;
        public Proxy Proxy { get; set; } = ProxyFactory.NoProxy();
        public string SessionID { get; set; }
        public string AuthToken { get; set; }
        public string ClientExtensionData { get; set; }
        public bool StartSeamless { get; set; }
        public RendererType Renderer { get; set; }
        public VideoDecoderType VideoDecoder { get; set; }
        public ScalingMode ScalingMode { get; set; } = ScalingMode.NoScaling;
        public Colorspace LosslessColorspace { get; set; }
        public DisplayCodec EnabledCodecs { get; set; }
        public ISpinnerFactory SpinnerFactory { get; set; }
    }

    public enum DisconnectionReason { None, ClientRequested, ServerRequested, ConnectionLost, IdleTimeout, AuthenticationFailed }

    public class DisconnectEventArgs : EventArgs
    {
        public DisconnectEventArgs(DisconnectionReason reason) { DisconnectionReason = reason; }

        public DisconnectionReason DisconnectionReason { get; }
    }

    public enum ConnectionFailureReason { None, ServerUnreachable, AuthenticationFailed }

    public class ConnectionFailedException : Exception
    {
        public ConnectionFailedException(ConnectionFailureReason reason, string message) : base(message) { Reason = reason; }

        public ConnectionFailureReason Reason { get; }
    }

    internal abstract class ObservableComponent : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    internal sealed class DcvConnection : IDcvConnection
    {
        private readonly SynchronizationContext _context;
        private readonly DisplayComponent _display;
        private readonly InputComponent _input = new InputComponent();
        private readonly AudioComponent _audio = new AudioComponent();
        private readonly WebcamComponent _webcam = new WebcamComponent();
        private readonly UsbComponent _usb = new UsbComponent();
        private readonly PrinterComponent _printer = new PrinterComponent();
        private readonly InformationComponent _info;
        private readonly FileStorageComponent _fileStorage = new FileStorageComponent();
        private readonly FileSystemRedirectionComponent _fileSystemRedirection = new FileSystemRedirectionComponent();
        private const int StreamStartDelayMs = 250;
        private int _connected;

        internal static DcvConnection Active { get; private set; }

        internal DcvConnection(DcvConfiguration configuration, SynchronizationContext context)
        {
            _context = context ?? UiContext.Find();
            _display = new DisplayComponent(_input, Post, configuration.StartSeamless, configuration.SpinnerFactory);
            _info = new InformationComponent(configuration.Host, configuration.Transport);
            ClientExtensionData = configuration.ClientExtensionData;
        }

        public IDisplayComponent Display => _display;
        public IInputComponent Input => _input;
        public IAudioComponent Audio => _audio;
        public IStreamingComponent Webcam => _webcam;
        public IUsbComponent Usb => _usb;
        public IPrinterComponent Printer => _printer;
        public IInformationComponent Info => _info;
        public IFileStorageComponent FileStorage => _fileStorage;
        public IFileSystemRedirectionComponent FileSystemRedirection => _fileSystemRedirection;
        public bool IsConnected => Volatile.Read(ref _connected) == 1;
        public string ClientExtensionData { get; set; }

        public event EventHandler<DisconnectEventArgs> Disconnected;

        internal void Open()
        {
            Volatile.Write(ref _connected, 1);
            Active = this;
            _input.SetConnected(true);
            _audio.SetConnected(true);
            _webcam.SetConnected(true);
            _printer.SetConnected(true);
            _fileSystemRedirection.SetConnected(true);
            // Like the first frames from a server, the stream starts a moment later, on the app's UI thread where there is one.
            Task.Delay(StreamStartDelayMs).ContinueWith(_ => Post(() =>
            {
                if (IsConnected)
                {
                    _display.Start();
                    CustomComponent.OpenAll();
                }
            }), TaskScheduler.Default);
        }

        internal void Post(Action action)
        {
            if (_context != null)
            {
                _context.Post(_ => action(), null);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(_ => action());
            }
        }

        public void ResetIdleTimeout()
        {
            _info.ClearIdleWarning();
        }

        public Task DisconnectAsync()
        {
            Close(DisconnectionReason.ClientRequested);
            return Task.CompletedTask;
        }

        private void Close(DisconnectionReason reason)
        {
            // Exchange makes closing happen once: a second DisconnectAsync finds 0 and returns
            // without raising Disconnected again.
            if (Interlocked.Exchange(ref _connected, 0) == 0)
            {
                return;
            }
            if (Active == this)
            {
                Active = null;
            }
            Dcv.Log(LogLevel.Info, null, "Connection closed: {0}", reason);
            CustomComponent.CloseAll();
            _display.Stop();
            _input.SetConnected(false);
            _audio.SetConnected(false);
            _webcam.SetConnected(false);
            _printer.SetConnected(false);
            _fileSystemRedirection.SetConnected(false);
            Disconnected?.Invoke(this, new DisconnectEventArgs(reason));
        }
    }

    public class ChannelName
    {
        public ChannelName(string prefix, string name)
        {
            Prefix = prefix;
            Name = name;
        }

        public string Prefix { get; }
        public string Name { get; }

        public override string ToString() => Prefix + "/" + Name;
    }

    public class CustomComponentConfiguration
    {
        public bool AutoConnect { get; set; }
    }

    public enum ComponentStatus { NotConnected, Ready, Closed }

    public class CustomComponent
    {
        private static readonly List<CustomComponent> Components = new List<CustomComponent>();

        public CustomComponent(ChannelName channelName, CustomComponentConfiguration configuration)
        {
            ChannelName = channelName ?? throw new ArgumentNullException(nameof(channelName));
            Configuration = configuration ?? new CustomComponentConfiguration();
            lock (Components)
            {
                Components.Add(this);
            }
            var active = DcvConnection.Active;
            if (active != null && Configuration.AutoConnect)
            {
                active.Post(() => { if (active.IsConnected) Open(); });
            }
        }

        public ChannelName ChannelName { get; }
        public CustomComponentConfiguration Configuration { get; }
        public ComponentStatus Status { get; private set; }

#pragma warning disable CS0067 // Raised for messages of the server's end of the channel, which this stand-in has none of.
        public event Action<byte[]> MessageReceived;
#pragma warning restore CS0067
        public event Action Opened;
        public event Action Closed;

        public Task SendMessageAsync(byte[] payload, CancellationToken cancellationToken)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (Status != ComponentStatus.Ready)
            {
                return Task.FromException(new InvalidOperationException($"Channel {ChannelName} is not open"));
            }
            // Only the payload length is logged; nothing is delivered and MessageReceived is never
            // raised.
            Dcv.Log(LogLevel.Debug, null, "Channel {0}: sending {1} bytes", ChannelName, payload.Length);
            return Task.CompletedTask;
        }

        internal void Open()
        {
            if (Status == ComponentStatus.NotConnected)
            {
                Status = ComponentStatus.Ready;
                Opened?.Invoke();
            }
        }

        internal void Close()
        {
            lock (Components)
            {
                // Removal from the static list means a later connection's OpenAll never sees this
                // component, and Open accepts only NotConnected, so a closed channel stays Closed.
                Components.Remove(this);
            }
            if (Status == ComponentStatus.Ready)
            {
                Status = ComponentStatus.Closed;
                Closed?.Invoke();
            }
        }

        internal static void OpenAll()
        {
            foreach (var component in Snapshot())
            {
                component.Open();
            }
        }

        internal static void CloseAll()
        {
            foreach (var component in Snapshot())
            {
                component.Close();
            }
        }

        private static CustomComponent[] Snapshot()
        {
            lock (Components)
            {
                return Components.ToArray();
            }
        }
    }

    public class WspAdapter
    {
        private string _authenticationToken;

        internal WspAdapter(string token) { _authenticationToken = token; }

        public event EventHandler<string> TokenChanged;

        public string AuthenticationToken
        {
            get => _authenticationToken;
            set
            {
                if (_authenticationToken != value)
                {
                    _authenticationToken = value;
                    TokenChanged?.Invoke(this, value);
                }
            }
        }
    }

    public class WspAdapterComponent : IDisposable
    {
        public WspAdapterComponent(string token)
        {
            Adapter = new WspAdapter(token);
            Component = new CustomComponent(new ChannelName("wsp", "adapter"), new CustomComponentConfiguration { AutoConnect = true });
        }

        public WspAdapter Adapter { get; }
        public CustomComponent Component { get; }

        public void Dispose() => Component.Close();
    }

    public class WspGatewayTokenRefresher : IDisposable
    {
        public WspGatewayTokenRefresher(string host, uint webPort, IWebProxy proxy, string sessionId, string token, Action<string> newTokenAvailable)
        {
            // Only logs; token and newTokenAvailable are ignored, so no refreshed token is ever
            // passed back.
            Dcv.Log(LogLevel.Info, null, "Gateway token refresher for {0}:{1}, session {2}", host, webPort, sessionId);
        }

        public void Dispose()
        {
        }
    }
}
