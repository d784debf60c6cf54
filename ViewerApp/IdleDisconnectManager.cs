/*
 * Shows and keeps up to date the countdown dialog that warns the user an idle session is about to
 * be disconnected. A lazily created shared instance owns a timer view model, a one-second
 * System.Timers.Timer and the current dialog. When HandleIdleWarningChanged gets a warning time,
 * it stores it, seeds the view model with the remaining time, starts the timer so each tick works
 * out that time again, and opens the dialog on the UI thread. A cleared warning time, or the main
 * window's UxCleanup event, stops the timer and closes the dialog.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Timers;
using AppStream.Components.TimerDialogs;
using DcvWpf;
using log4net;

namespace ViewerApp
{
    public class IdleDisconnectManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IdleDisconnectManager));

        private TimerDialogViewModel _dialogViewModel;
        private System.Timers.Timer _idleTimeoutWarningUxTimer;
        private DateTime _idleWarningUTC;
        private IdleDisconnectWarningDialog _idleTimeoutWarningDialog;

        /// <summary>
        /// In seconds; it only seeds the countdown until the first warning supplies a real
        /// deadline.
        /// </summary>
        private const int DefaultExpiryWarningTime = 30;
        private const int IdleTimoutWarningDialogUpdateIntervalMs = 1000;

        public IdleDisconnectManager() {}

        private static IdleDisconnectManager Instance;

        /// <summary>
        /// The view model, the timer and the UxCleanup subscription are set up only on the first
        /// call; later calls return the same object.
        /// </summary>
        public static IdleDisconnectManager GetInstance()
        {
            if (Instance != null)
            {
                return Instance;
            }

            Instance = new IdleDisconnectManager();

            // Initialize dialog view model with the default time. It'll be updated
            // upon receiving the IdleWarning event.
            Instance._dialogViewModel = new TimerDialogViewModel(TimeSpan.FromSeconds(DefaultExpiryWarningTime));
            Instance._idleTimeoutWarningUxTimer = new System.Timers.Timer();
            Instance._idleTimeoutWarningUxTimer.Elapsed += Instance.TickIdleTimeoutWarningDialog;
            Instance._idleTimeoutWarningUxTimer.Interval = IdleTimoutWarningDialogUpdateIntervalMs;
            MainWindow.UxCleanup += Instance.MainWindow_UxCleanup;
            return Instance;
        }

        public void HandleIdleWarningChanged(IInformationComponent infoComponent, Window parentWindow, WindowsSession currentSession)
        {
            Log.Info("Handling idle warning...");
            try
            {
                // A null warning time is treated as a cancellation and tears down the timer and
                // dialog.
                if (infoComponent.ClosureTimeIdleWarningUTC != null)
                {
                    _idleWarningUTC = infoComponent.ClosureTimeIdleWarningUTC.GetValueOrDefault();
                    // A deadline already passed still opens the dialog, and the remaining time is
                    // then negative.
                    if (DateTime.Compare(_idleWarningUTC, DateTime.UtcNow) <= 0)
                    {
                        Log.Info("Received IdleWarningUTC in the past. Still showing disconnect dialog");
                    }
                    Log.Info($"IdleWarningUTC has been set. infoComponent.IdleWarningUTC: {_idleWarningUTC}. Session will time out.");
                    // Example: a deadline 45 seconds ahead sets 45 seconds now, and each
                    // one-second tick lowers it by about a second.
                    TimeSpan remaining = _idleWarningUTC - DateTime.UtcNow;
                    _dialogViewModel.MinutesLeft = remaining;
                    StartIdleTimeoutWarningUxTimer();
                    // IsSeamless is null when there is no session, and that null is passed on to
                    // the dialog.
                    ShowIdleTimeoutWarningDialog(parentWindow, currentSession?.IsSeamless);
                }
                else
                {
                    Log.Info("IdleWarningUTC has been unset. Timeout cancelled");
                    CleanIdleWarnings();
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to handle idle warning changed event.", e);
            }
        }

        private void ShowIdleTimeoutWarningDialog(Window parentWindow, bool? isSeamless)
        {
            Log.Info("Showing idle timeout warning dialog");
            // Invoke blocks until the dialog is created and shown on the UI thread, so this works
            // from whichever thread raised the event; each call creates a new dialog and replaces
            // the stored reference.
            Application.Current.Dispatcher.Invoke(delegate
            {
                _idleTimeoutWarningDialog = new IdleDisconnectWarningDialog(_dialogViewModel, isSeamless);
                _idleTimeoutWarningDialog.Owner = parentWindow;
                _idleTimeoutWarningDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                _idleTimeoutWarningDialog.Show();
            });
        }

        private void StartIdleTimeoutWarningUxTimer()
        {
            // A repeated warning leaves a running timer alone, and because ticks read
            // _idleWarningUTC, a new deadline is picked up on the next tick.
            if (_idleTimeoutWarningUxTimer.Enabled)
            {
                return;
            }
            _idleTimeoutWarningUxTimer.Start();
        }

        /// <summary>
        /// Elapsed from System.Timers.Timer runs on a thread-pool thread unless a
        /// SynchronizingObject is set, and none is set here.
        /// </summary>
        private void TickIdleTimeoutWarningDialog(object sender, ElapsedEventArgs e)
        {
            _dialogViewModel.MinutesLeft = _idleWarningUTC - DateTime.UtcNow;
        }

        private void CleanIdleWarnings()
        {
            Log.Info("Closing idle timeout dialogs");
            // Runs on the UI thread, where the dialog was created, and logs any error so cleanup
            // never throws to the caller.
            Application.Current.Dispatcher.Invoke(delegate
            {
                try
                {
                    if (_idleTimeoutWarningUxTimer?.Enabled == true)
                    {
                        _idleTimeoutWarningUxTimer.Stop();
                    }
                    // Null when no warning dialog has been shown yet.
                    _idleTimeoutWarningDialog?.Close();
                }
                catch (Exception e)
                {
                    Log.Error("Failed to clean Idle Disconnect dialogs", e);
                }
            });
        }

        private void MainWindow_UxCleanup(object sender, MainWindow.UxCleanupEventArgs args)
        {
            // Ties dialog teardown to the main window's cleanup so the countdown does not outlive
            // it.
            CleanIdleWarnings();
        }
    }
}
