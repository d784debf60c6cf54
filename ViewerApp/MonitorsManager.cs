using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using log4net;

namespace ViewerApp
{
    /// <summary>
    /// Keeps the client's monitors for the session and offers the picker of the
    /// "fullscreen on selected monitors" mode.
    /// </summary>
    public class MonitorsManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MonitorsManager));

        private readonly WindowsSession _session;

        public MonitorsManager(WindowsSession session)
        {
            _session = session;
            Window = new MonitorsWindow(this);
            RefreshMonitors();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OSDisplayChanged;
            Window.Closed += (s, e) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OSDisplayChanged;
        }

        /// <summary>
        /// The monitor picker.
        /// </summary>
        public DpiWindow Window { get; }

        public ObservableCollection<MonitorChoice> Monitors { get; } = new ObservableCollection<MonitorChoice>();

        public void OSDisplayChanged(object sender, EventArgs e)
        {
            Window.Dispatcher.Invoke(RefreshMonitors);
        }

        internal bool ApplySelection()
        {
            List<MonitorWrapper> selected = Monitors.Where(m => m.IsSelected).Select(m => m.Monitor).ToList();
            if (selected.Count == 0)
            {
                return false;
            }
            Log.Info($"Monitors selected for fullscreen: {string.Join(", ", selected)}");
            _session.OnSelectedMonitors(selected, FullScreenState.FullScreen_SelectedMonitors);
            return true;
        }

        internal void CancelSelection()
        {
            _session.OnSelectedMonitorsCancelled();
        }

        private void RefreshMonitors()
        {
            var previouslySelected = new HashSet<string>(Monitors.Where(m => m.IsSelected).Select(m => m.Monitor.Name));
            Monitors.Clear();
            foreach (var monitor in _session.GetCurrentOSDesktopLayout())
            {
                Monitors.Add(new MonitorChoice(monitor, previouslySelected.Count == 0 || previouslySelected.Contains(monitor.Name)));
            }
        }

        public class MonitorChoice
        {
            public MonitorChoice(MonitorWrapper monitor, bool isSelected)
            {
                Monitor = monitor;
                IsSelected = isSelected;
            }

            public MonitorWrapper Monitor { get; }

            public string DisplayName => $"{Monitor.FriendlyName} ({Monitor.Width}x{Monitor.Height})";

            public bool IsSelected { get; set; }
        }
    }
}
