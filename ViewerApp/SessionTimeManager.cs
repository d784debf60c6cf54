/*
 * Schedules the end of a streaming session from a remaining-time count given at construction. A
 * one-shot warning timer fires five minutes before expiry and shows a countdown dialog on the UI
 * thread. It then hands over to a one-second expiration timer that refreshes the dialog's
 * remaining time and ends the session through WindowsSession once the deadline passes. Sessions
 * with five seconds or less are expired at once in the constructor, and Dispose releases whichever
 * timers still exist.
 */
using System;
using System.Timers;
using System.Windows.Threading;
using AppStream.Components.TimerDialogs;
using AppStream.DataChannel;
using log4net;
using Timer = System.Timers.Timer;

namespace ViewerApp
{
    internal class SessionTimeManager : IDisposable
    {
        private const int OneSecondInMs = 1000;
        /// <summary>
        /// Remaining times at or below this expire the session at once instead of starting timers.
        /// </summary>
        private const long SessionMinimumLengthSeconds = 5;

        private readonly WindowsSession _windowsSession;
        private readonly DateTime _sessionExpirationTime;
        private readonly DateTime _sessionExpirationWarningTime;

        private Timer _sessionExpiryWarningTimer;
        private Timer _sessionExpiryTimer;

        private TimerDialogViewModel _dialogViewModel = null;

        private bool _disposed = false;

        /// <summary>
        /// The offset is negative, so adding it to the expiry time gives the moment five minutes
        /// earlier.
        /// </summary>
        private static readonly TimeSpan SessionWarningTimeOffset = TimeSpan.FromMinutes(5).Negate();
        private static readonly ILog Log = LogManager.GetLogger(typeof(SessionTimeManager));


        /// <summary>
        /// Both deadlines are fixed wall-clock times, computed once from DateTime.Now. Example:
        /// with 600 seconds remaining, the warning falls 300 seconds from now. With 200 seconds
        /// remaining, the warning time is already past, so the warning timer fires after its
        /// one-second minimum.
        /// </summary>
        public SessionTimeManager(long sessionRemainingTime, WindowsSession windowsSession)
        {
            Log.Info($"Initialization SessionTimeManager with  remaining time: {sessionRemainingTime}s");
            _windowsSession = windowsSession;

            _sessionExpirationTime = DateTime.Now.AddSeconds(sessionRemainingTime);
            _sessionExpirationWarningTime = _sessionExpirationTime.Add(SessionWarningTimeOffset);

            if (sessionRemainingTime <= SessionMinimumLengthSeconds)
            {
                Log.Info("Calling ExpireSession due to minimum session length");
                ExpireSession();
            }
            else
            {
                StartSessionWarningTimer();
            }
        }

        private void StartSessionWarningTimer()
        {            
            if (_sessionExpirationWarningTime == DateTime.MinValue)
                return;

            // Timer.Elapsed calls run on Threadpool thread, which has to be dispatched to the UI thread.
            TimeSpan timeDifference = _sessionExpirationWarningTime - DateTime.Now;
            // A warning time that has already passed gives a negative span. Clamping it to one
            // second makes the dialog appear shortly instead of leaving the timer with an invalid
            // interval.
            double timerInterval = Math.Max(timeDifference.TotalMilliseconds, OneSecondInMs);

            // AutoReset keeps its default here, so the handler stops this timer itself after the
            // first tick.
            _sessionExpiryWarningTimer = new Timer();
            _sessionExpiryWarningTimer.Elapsed += SessionWarningTimerCheck;
            _sessionExpiryWarningTimer.Interval = timerInterval;            
            _sessionExpiryWarningTimer.Start();
        }


        private void StartSessionExpirationTimer()
        {
            if (_sessionExpirationTime == DateTime.MinValue)
                return;

            // Ticks every second until the deadline passes. Each tick updates the dialog's
            // countdown.
            _sessionExpiryTimer = new Timer();
            _sessionExpiryTimer.Elapsed += SessionExpirationTimerCheck;
            _sessionExpiryTimer.Interval = OneSecondInMs;
            _sessionExpiryTimer.Start();
        }

        private void DestroySessionWarningTimer()
        {
            // Stops the timer and clears the field, so later calls and Dispose skip it.
            if (_sessionExpiryWarningTimer == null)
                return;

            _sessionExpiryWarningTimer.Stop();
            _sessionExpiryWarningTimer = null;
        }

        private void DestroySessionExpirationTimer()
        {
            if (_sessionExpiryTimer == null)
                return;

            _sessionExpiryTimer.Stop();
            _sessionExpiryTimer = null;
        }

        private void SessionWarningTimerCheck(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread pool thread. The view model is created before the expiration timer
            // starts so that the first tick can already update it.
            TimeSpan minutesLeft = _sessionExpirationTime - DateTime.Now;
            _dialogViewModel = new TimerDialogViewModel(minutesLeft);

            DestroySessionWarningTimer();
            StartSessionExpirationTimer();

            // Do not use Task.Run(). Task.Run runs on Threadpool, which cannot be used here because the warning dialog has to be shown on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _windowsSession.ShowSessionExpiryWarningCommand.Execute(_dialogViewModel);
            });
        }

        private void SessionExpirationTimerCheck(object sender, ElapsedEventArgs e)
        {
            // A Compare result of zero or less means the deadline is now or past.
            if (DateTime.Compare(_sessionExpirationTime, DateTime.Now) <= 0)
            {
                Log.Info("SessionExpirationTimer has expired. Calling ExpireSession");
                DestroySessionExpirationTimer();
                ExpireSession();
                return;
            }

            if (_dialogViewModel == null)
                return;

            _dialogViewModel.MinutesLeft = _sessionExpirationTime - DateTime.Now;
        }

        /// <summary>
        /// Exceptions from ending the session are logged instead of reaching the timer thread or
        /// the constructor. The expiration timer is stopped in either case.
        /// </summary>
        private void ExpireSession()
        {
            try
            {
                _windowsSession.ExpireSession();
            }
            catch (Exception ex)
            {
                Log.Error("Received exception while end session", ex);
            }
            finally
            {
                DestroySessionExpirationTimer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Follows the standard dispose pattern. Only the managed timers are released, and the flag
        /// turns repeated calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                try
                {
                    _sessionExpiryWarningTimer?.Dispose();
                }
                catch (Exception e)
                {
                    Log.Error("Received exception while disposing SessionExpiryWarningTimer", e);
                }

                try
                {
                    _sessionExpiryTimer?.Dispose();
                }
                catch (Exception e)
                {
                    Log.Error("Received exception while disposing SessionExpiryTimer", e);
                }
                
            }

            _disposed = true;
        }
    }
}
