// Stand-in for the DCV streaming SDK: the display component, monitor layouts, scaling and the app's rendering hooks.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DcvWpf
{
    public enum ScalingMode { Scaling, NoScaling, NativeScaling, OSScaling }

    public class Scaling
    {
        public Scaling(ScalingMode mode) { Mode = mode; }

        public ScalingMode Mode { get; }
    }

    public class Monitor
    {
        public Monitor(string name, uint width, uint height, uint x, uint y, bool isPrimary, uint dpi)
        {
            Name = name;
            Width = width;
            Height = height;
            X = x;
            Y = y;
            IsPrimary = isPrimary;
            Dpi = dpi;
        }

        public string Name { get; }
        public uint Width { get; }
        public uint Height { get; }
        public uint X { get; }
        public uint Y { get; }
        public bool IsPrimary { get; }
        public uint Dpi { get; }

        public override string ToString() => $"{Name} {Width}x{Height}+{X}+{Y}{(IsPrimary ? " primary" : "")} {Dpi}dpi";
    }

    public class MonitorsLayout
    {
        public MonitorsLayout(Monitor[] monitors) { Monitors = monitors; }

        public Monitor[] Monitors { get; }

        public Size VirtualSize
        {
            get
            {
                var (width, height) = Extent();
                return new Size(width, height);
            }
        }

        // The virtual size, in the form of the viewer's DisplayResolution ("1920 x 1080"), which its menu compares with.
        public override string ToString()
        {
            var (width, height) = Extent();
            return $"{width} x {height}";
        }

        private (long Width, long Height) Extent()
        {
            if (Monitors == null || Monitors.Length == 0)
            {
                return (0, 0);
            }
            long left = Monitors.Min(m => (long)m.X), top = Monitors.Min(m => (long)m.Y);
            long right = Monitors.Max(m => (long)m.X + m.Width), bottom = Monitors.Max(m => (long)m.Y + m.Height);
            return (right - left, bottom - top);
        }
    }

    public struct DisplayConfiguration
    {
        public DisplayConfiguration(bool enableHighColorAccuracy) { EnableHighColorAccuracy = enableHighColorAccuracy; }

        public bool EnableHighColorAccuracy { get; }

        public override string ToString() => $"HighColorAccuracy={EnableHighColorAccuracy}";
    }

    public enum DisplayStreamingStatus { Setup, Active }

    public enum StreamingMode { Sharp, Adaptive }

    public enum RenderingMode { SingleWindow, MultiWindow }

    public enum SeamlessWindowsSwitchResult { Success, NotConnected, NotSupported }

    public class FallbackEventArgs : EventArgs
    {
        public SeamlessWindowsSwitchResult Reason { get; }
    }

    public enum SeamlessWindowsDecoratorType { Title, Icon }

    public interface ISeamlessWindowsDecorator
    {
        SeamlessWindowsDecoratorType DecoratorType { get; }

        object DecorateWindowComponent(object component);
    }

    public interface ISpinnerFactory
    {
        UserControl CreateResizeSpinner();
        UserControl CreateStartUpSpinner();
    }

    public interface IDisplayComponent : INotifyPropertyChanged
    {
        DisplayStreamingStatus StreamingStatus { get; }
        MonitorsLayout CurrentLayout { get; }
        Size? MaxServerMonitorResolution { get; }
        bool IsSeamlessWindowsActive { get; }
        bool IsHighColorAccuracyAvailable { get; }
        bool ClientResizeEnabled { get; }
        Scaling ImageScaling { get; set; }
        StreamingMode StreamingMode { get; set; }
        RenderingMode RenderingMode { get; set; }
        bool QualityUpdatesEnabled { get; set; }
        bool DebugLayerVisible { get; set; }
        bool DebugWindowVisible { get; set; }
        bool IsMultiMonitorClientLayout { get; set; }

        event EventHandler<FallbackEventArgs> OnFallbackToClassic;

        void SetMaxNumberOfMonitors(uint count);
        void SetMaxMonitorResolution(uint width, uint height);
        Task RequestNewLayoutAsync(MonitorsLayout layout);
        Task RequestNewConfigurationAsync(DisplayConfiguration configuration);
        void SyncRenderingContainers(ContentControl[] containers);
        Task<BitmapSource> GetImageAsync();
        void PauseStream();
        void ResumeStream();
        Task<SeamlessWindowsSwitchResult> SwitchToClassicAsync();
        Task<SeamlessWindowsSwitchResult> SwitchToSeamlessWindowsAsync();
    }

    internal sealed class DisplayComponent : ObservableComponent, IDisplayComponent
    {
        // The layout a server starts a console session with, until the client asks for another.
        private static readonly MonitorsLayout ServerStartLayout = new MonitorsLayout(new[] { new Monitor("Console", 1024, 768, 0, 0, true, 96) });

        private readonly InputComponent _input;
        private readonly Action<Action> _post;
        private readonly ISpinnerFactory _spinnerFactory;
        private readonly HashSet<ContentControl> _hookedContainers = new HashSet<ContentControl>();
        private DisplayStreamingStatus _streamingStatus = DisplayStreamingStatus.Setup;
        private MonitorsLayout _currentLayout = new MonitorsLayout(Array.Empty<Monitor>());
        private bool _isSeamlessWindowsActive;
        private uint _maxMonitors;
        private uint _maxWidth;
        private uint _maxHeight;

        // Like a server's answer to a layout request, the new layout applies a moment later.
        private const int LayoutAnswerDelayMs = 250;

        internal DisplayComponent(InputComponent input, Action<Action> post, bool startSeamless, ISpinnerFactory spinnerFactory)
        {
            _input = input;
            _post = post;
            _isSeamlessWindowsActive = startSeamless;
            _spinnerFactory = spinnerFactory;
        }

        public DisplayStreamingStatus StreamingStatus { get => _streamingStatus; private set => Set(ref _streamingStatus, value); }
        public MonitorsLayout CurrentLayout { get => _currentLayout; private set => Set(ref _currentLayout, value); }
        public Size? MaxServerMonitorResolution => null;
        public bool IsSeamlessWindowsActive { get => _isSeamlessWindowsActive; private set => Set(ref _isSeamlessWindowsActive, value); }
        public bool IsHighColorAccuracyAvailable => false;
        public bool ClientResizeEnabled => true;
        public Scaling ImageScaling { get; set; } = new Scaling(ScalingMode.OSScaling);
        public StreamingMode StreamingMode { get; set; }
        public RenderingMode RenderingMode { get; set; }
        public bool QualityUpdatesEnabled { get; set; }
        public bool DebugLayerVisible { get; set; }
        public bool DebugWindowVisible { get; set; }
        public bool IsMultiMonitorClientLayout { get; set; }

#pragma warning disable CS0067 // Raised when the server drops seamless windows, which this stand-in never does.
        public event EventHandler<FallbackEventArgs> OnFallbackToClassic;
#pragma warning restore CS0067

        public void SetMaxNumberOfMonitors(uint count) => _maxMonitors = count;

        public void SetMaxMonitorResolution(uint width, uint height)
        {
            _maxWidth = width;
            _maxHeight = height;
        }

        // The server answers a layout request with the layout it applies, within the limits set.
        public Task RequestNewLayoutAsync(MonitorsLayout layout)
        {
            if (layout?.Monitors == null || layout.Monitors.Length == 0)
            {
                return Task.FromException(new ArgumentException("The layout holds no monitors", nameof(layout)));
            }
            var applied = new MonitorsLayout(layout.Monitors
                .Take(_maxMonitors == 0 ? int.MaxValue : (int)_maxMonitors)
                .Select(m => new Monitor(m.Name, _maxWidth == 0 ? m.Width : Math.Min(m.Width, _maxWidth), _maxHeight == 0 ? m.Height : Math.Min(m.Height, _maxHeight), m.X, m.Y, m.IsPrimary, m.Dpi))
                .ToArray());
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _post(() =>
            {
                if (StreamingStatus == DisplayStreamingStatus.Active)
                {
                    ShowSpinners(_spinnerFactory == null ? null : _spinnerFactory.CreateResizeSpinner);
                }
            });
            Task.Delay(LayoutAnswerDelayMs).ContinueWith(_ => _post(() =>
            {
                if (StreamingStatus == DisplayStreamingStatus.Active)
                {
                    ShowSpinners(null);
                    CurrentLayout = applied;
                    done.SetResult(true);
                }
                else
                {
                    done.SetException(new InvalidOperationException("The stream is not active"));
                }
            }), TaskScheduler.Default);
            return done.Task;
        }

        public Task RequestNewConfigurationAsync(DisplayConfiguration configuration)
        {
            return configuration.EnableHighColorAccuracy && !IsHighColorAccuracyAvailable
                ? Task.FromException(new FeatureUnavailableException("High color accuracy is not available"))
                : Task.CompletedTask;
        }

        public void SyncRenderingContainers(ContentControl[] containers)
        {
            foreach (var container in containers ?? Array.Empty<ContentControl>())
            {
                if (_hookedContainers.Add(container))
                {
                    container.PreviewKeyDown += OnContainerKeyDown;
                    if (StreamingStatus != DisplayStreamingStatus.Active && _spinnerFactory != null)
                    {
                        container.Content = _spinnerFactory.CreateStartUpSpinner();
                    }
                }
            }
        }

        public Task<BitmapSource> GetImageAsync() => Task.FromResult<BitmapSource>(null);

        // Pausing stops the frames of the stream, of which there are none here.
        public void PauseStream()
        {
        }

        public void ResumeStream()
        {
        }

        public Task<SeamlessWindowsSwitchResult> SwitchToClassicAsync() => Switch(false);

        public Task<SeamlessWindowsSwitchResult> SwitchToSeamlessWindowsAsync() => Switch(true);

        private Task<SeamlessWindowsSwitchResult> Switch(bool seamless)
        {
            if (StreamingStatus != DisplayStreamingStatus.Active)
            {
                return Task.FromResult(SeamlessWindowsSwitchResult.NotConnected);
            }
            IsSeamlessWindowsActive = seamless;
            return Task.FromResult(SeamlessWindowsSwitchResult.Success);
        }

        internal void Start()
        {
            ShowSpinners(null);
            StreamingStatus = DisplayStreamingStatus.Active;
            if (CurrentLayout.Monitors.Length == 0)
            {
                CurrentLayout = ServerStartLayout;
            }
        }

        internal void Stop()
        {
            StreamingStatus = DisplayStreamingStatus.Setup;
            // A closed connection lets go of the app's rendering containers.
            _post(() =>
            {
                ShowSpinners(null);
                foreach (var container in _hookedContainers)
                {
                    container.PreviewKeyDown -= OnContainerKeyDown;
                }
                _hookedContainers.Clear();
            });
        }

        // Shows a new spinner in each rendering container, or clears them; there are no frames to show instead.
        private void ShowSpinners(Func<UserControl> createSpinner)
        {
            foreach (var container in _hookedContainers)
            {
                container.Content = createSpinner?.Invoke();
            }
        }

        private void OnContainerKeyDown(object sender, KeyEventArgs e)
        {
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt || key == Key.LeftShift || key == Key.RightShift)
            {
                return;
            }
            var pressed = new List<ShortcutKey>();
            AddModifier(pressed, "Control", Key.LeftCtrl, Key.RightCtrl);
            AddModifier(pressed, "Alt", Key.LeftAlt, Key.RightAlt);
            AddModifier(pressed, "Shift", Key.LeftShift, Key.RightShift);
            pressed.Add(new ShortcutKey(key.ToString(), KeyboardLocation.NA));
            e.Handled = _input.OnLocalKeys(pressed);
        }

        private static void AddModifier(List<ShortcutKey> pressed, string name, Key left, Key right)
        {
            if (System.Windows.Input.Keyboard.IsKeyDown(left))
            {
                pressed.Add(new ShortcutKey(name, KeyboardLocation.Left));
            }
            else if (System.Windows.Input.Keyboard.IsKeyDown(right))
            {
                pressed.Add(new ShortcutKey(name, KeyboardLocation.Right));
            }
        }
    }

    internal static class UiContext
    {
        internal static SynchronizationContext Find()
        {
            try
            {
                return FromApplication();
            }
            catch (Exception)
            {
                return null; // No WPF runtime here (tests off Windows): events are raised on pool threads.
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SynchronizationContext FromApplication()
        {
            Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            return dispatcher == null ? null : new DispatcherSynchronizationContext(dispatcher);
        }
    }
}
