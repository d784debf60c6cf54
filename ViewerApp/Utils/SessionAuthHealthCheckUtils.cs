/*
 * Periodically pings the portal API while a session is active and ends the session when a ping is
 * rejected for authentication. InitHealthChecks stores the session, client and main window in
 * static fields and starts one shared timer whose ticks call Ping off the UI thread. A 401 or 403
 * stops the timer, disconnects through the main window and shows a modal alert; any other failure
 * only stops the timer, so pings stay off until InitHealthChecks runs again.
 */
using System;
using System.Timers;
using System.Windows;
using AppStream.Api;
using AppStream.Api.Http;
using AppStream.Components;
using AppStream.Properties;
using log4net;
using Timer = System.Timers.Timer;

namespace ViewerApp.Utils
{
    public static class SessionAuthHealthCheckUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SessionAuthHealthCheckUtils));

        /// <summary>
        /// One timer serves every session; AutoReset defaults to true, so it keeps firing every
        /// Interval until stopped.
        /// </summary>
        private static readonly Timer PingHealthCheckTimer = new Timer();
        
        private static WindowsSession _currentSession;
        private static PhotonPortalApiClient _apiClient;
        private static MainWindow _mainWindow;

        static SessionAuthHealthCheckUtils()
        {
            // Subscribed once in the static constructor so repeated InitHealthChecks calls never
            // add duplicate handlers.
            PingHealthCheckTimer.Elapsed += CheckPingResponse;
        }
        
        public static void InitHealthChecks(WindowsSession currentSession, PhotonPortalApiClient apiClient, int pingTimerInterval, MainWindow mainWindow)
        {
            //ensure existing session health timers are stopped
            StopHealthCheckTimers();

            // Fields are replaced only after the timer is stopped, so the new client and window
            // take effect from a fresh start.
            _currentSession = currentSession;
            _apiClient = apiClient;
            _mainWindow = mainWindow;
            
            StartHealthCheckTimers(pingTimerInterval);
        }

        public static void StopHealthCheckTimers()
        {
            Log.Info("Stopping ping timer");
            if (PingHealthCheckTimer.Enabled)
            {
                PingHealthCheckTimer.Stop();
            }
        }

        private static void StartHealthCheckTimers(int pingTimerInterval)
        {
            Log.Info($"Starting ping health timer with interval: {pingTimerInterval}");
            // Interval is in milliseconds, e.g. 60000 pings once a minute; a value of zero or less
            // makes the setter throw ArgumentException.
            PingHealthCheckTimer.Interval = pingTimerInterval;
            PingHealthCheckTimer.Start();
        }
        
        private static void CheckPingResponse(object sender, ElapsedEventArgs e)
        {
            try
            {
                _apiClient.Ping();
            }
            catch (HttpClientException exception) when (exception.StatusCode == 401 || exception.StatusCode == 403)
            {
                Log.Warn($"Ping check failed. Status code: {exception.StatusCode}. Disconnecting current session due to auth ping failure.");
                StopHealthCheckTimers();
                // Elapsed runs off the UI thread, so window work is marshalled to the dispatcher;
                // Invoke blocks this timer thread until the modal dialog is closed.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.DisconnectCurrentConnection();
                    CreateSessionHealthCheckFailedDialog().ShowDialog();
                });
            }
            catch (HttpClientException exception)
            {
                Log.Info($"Ping failed with status code {exception.StatusCode}. Stopping ping checks");
                StopHealthCheckTimers();
            }
            catch(Exception exception)
            {
                Log.Error("Caught exception on Ping check.", exception);
                StopHealthCheckTimers();
            }
        }
        
        private static SingleButtonDialog CreateSessionHealthCheckFailedDialog()
        {
            return new SingleButtonDialog
            {
                Text = Resources.SessionAuthTimeoutText,
                Title = Resources.SessionAlertTitle,
                ButtonText = Resources.ButtonTextOk,
                Owner = _mainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
        }
    }
}
