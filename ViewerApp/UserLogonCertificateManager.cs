/*
 * Fetches a logon certificate for the current streaming session and delivers it, with its private
 * key, over the data channel. One shared instance is set up by Init with the API client and
 * session data. GetCertificate then runs the request on a worker thread and returns the cached
 * result once its status is ISSUED. SendUserLogonCertificate tries once and, if the certificate is
 * not yet issued, hands over to two timers: one counts down the allowed polling time in seconds,
 * the other repeats the request until the certificate is issued or the countdown reaches zero.
 * Either outcome is sent as a success or failure response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using PhotonDataChannelMessages = Photon.DataChannel.Messages;
using System.Windows.Threading;

namespace ViewerApp
{
    public class UserLogonCertificateManager
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(AppStream.AppConfigurationManager));
        /// <summary>
        /// Static, so the flag is shared across the process; GetCertificate refuses to run while it
        /// is false.
        /// </summary>
        private static bool Initialized = false;

        public static UserLogonCertificateManager Instance { get; } = new UserLogonCertificateManager();
        public static event System.EventHandler<TimeStampedEventArgs> Failure_NoFallback;

        private AppStream.Api.PhotonPortalApiClient apiClient = null;
        private AppStream.Api.Model.UserSessionModel sessionModel = null;
        private AppStream.Api.Model.InboundEncryptionContext inboundEncryptionContext = null;
        /// <summary>
        /// Last result from the API, or null before the first request; its status decides whether
        /// another request is needed and what responses carry.
        /// </summary>
        public AppStream.Api.Model.GetUserLogonCertificateResult userLogonCertificate = null;

        /// <summary>
        /// Poll interval used when the API suggests none or a non-positive retry time.
        /// </summary>
        private int DefaultPollingIntervalSeconds = 5;
        private int DefaultPollingTimeoutSeconds = 30;
        /// <summary>
        /// Seconds of polling left; PollingCountdown decrements it once a second, and each poll
        /// reads it to choose between retrying and giving up.
        /// </summary>
        private long RemainingPollingDurationSeconds;
        private Timer PollingCountdown;
        /// <summary>
        /// Serializes requests so concurrent callers never make overlapping API calls; a caller
        /// that waited for the lock sees the cached ISSUED result instead of requesting again.
        /// </summary>
        private object getCertificateLock = new object();

        private UserLogonCertificateManager() { }

        public void Init(AppStream.Api.PhotonPortalApiClient apiClient, AppStream.Api.Model.UserSessionModel sessionModel)
        {
            Log.Info("Initializing UserLogonCertificateManager.");
            this.apiClient = apiClient;
            this.sessionModel = sessionModel;
            this.inboundEncryptionContext = sessionModel.SessionEncryptionContext;
            // Clearing the cached result makes a new session request its own certificate.
            this.userLogonCertificate = null;
            Initialized = true;
        }

        public void UnInit()
        {
            this.apiClient = null;
            this.sessionModel = null;
            this.inboundEncryptionContext = null;
            this.userLogonCertificate = null;
            Initialized = false;
        }

        public Task<AppStream.Api.Model.GetUserLogonCertificateResult> GetCertificate()
        {
            // Runs on the thread pool; a not-initialized state surfaces as a faulted task, which
            // callers using Wait receive as an exception.
            return Task.Run(() =>
            {
                if (!Initialized)
                {
                    throw new AppStream.Model.NotInitializedException("UserLogonCertificateManager has not been initialized. Call Init() first.");
                }

                lock (getCertificateLock)
                {
                    // Already fetched a "ISSUED" certificate, return result without making request
                    if (this.IsCertificateIssued())
                    {
                        return this.userLogonCertificate;
                    }

                    List<AppStream.Api.Model.KeyContextEntry> keyContextEntryList = new List<AppStream.Api.Model.KeyContextEntry>();

                    // The session holds its key context as a dictionary, but the request expects a
                    // list, so each pair is copied into its own entry.
                    foreach (KeyValuePair<string, string> entry in this.inboundEncryptionContext.keyContext)
                    {
                        AppStream.Api.Model.KeyContextEntry keyContextEntry = new AppStream.Api.Model.KeyContextEntry();
                        keyContextEntry.key = entry.Key;
                        keyContextEntry.value = entry.Value;
                        keyContextEntryList.Add(keyContextEntry);
                    }

                    AppStream.Api.Model.GetCertificateRequest getCertificateRequest = new AppStream.Api.Model.GetCertificateRequest
                    {
                        encryptionContext = new AppStream.Api.Model.OutboundEncryptionContext
                        {
                            inlineKey = this.inboundEncryptionContext.inlineKey,
                            kmsKeyArn = this.inboundEncryptionContext.kmsKeyArn,
                            keyContext = keyContextEntryList
                        },
                        resourceArn = this.sessionModel.InstanceDirectoryDetails.directoryArn
                    };

                    // The response is cached whatever its status, so IsCertificateIssued and the
                    // polling logic read it afterwards.
                    this.userLogonCertificate = this.apiClient.GetCertificate(getCertificateRequest);

                    return this.userLogonCertificate;
                }
            });
        }
        
        public void InitPolling(int pollingIntervalSeconds, int maxPollingDurationSeconds)
        {
            Log.Info("Initializing polling for user logon certificate.");
            
            // A zero or negative interval, such as a retry time of 0 from the API, falls back to 5
            // seconds.
            if (pollingIntervalSeconds <= 0) {
                pollingIntervalSeconds = this.DefaultPollingIntervalSeconds;
            }
            this.RemainingPollingDurationSeconds = maxPollingDurationSeconds;
            
            // Ticks every second to count the remaining time down and disables itself once it has
            // reached zero.
            PollingCountdown = new Timer();
            PollingCountdown.Interval = 1000;
            PollingCountdown.Elapsed += (object senderObj, ElapsedEventArgs eventArgs) => {
                if (this.RemainingPollingDurationSeconds > 0) {
                    this.RemainingPollingDurationSeconds--;
                } else {
                    this.PollingCountdown.Enabled = false;
                }
            };
            PollingCountdown.Start();
            
            // Fires once per interval, and each tick passes this timer to
            // PollUserLogonCertificate, which stops it and restarts it only to retry.
            Timer pollingTimer = new Timer();
            pollingTimer.Interval = pollingIntervalSeconds * 1000;
            pollingTimer.Elapsed += (object senderObj, ElapsedEventArgs eventArgs) => {
                this.PollUserLogonCertificate(pollingTimer);
            };
            pollingTimer.Start();
        }
        
        private void PollUserLogonCertificate(Timer pollingTimer)
        {
            Log.Info("PollUserLogonCertificate triggered.");
            // Stopped before the blocking fetch so a slow request cannot overlap the next tick.
            if (pollingTimer.Enabled) {
                pollingTimer.Stop();
            }
            
            try {
                // Blocks this timer thread until the request finishes; a failure is logged and
                // treated as not issued.
                this.GetCertificate().Wait();
            } catch (Exception e) {
                Log.Error("Failed to poll GetCertificate.", e);
            }
            
            if (this.IsCertificateIssued()) {
                try {
                    AppStream.Log.PortalMetricsManager.Instance.StopTimer("getUserLogonCertificateTime:windows");
                } catch (Exception e) {
                    Log.Warn("Failed to stop cert fetch timer", e);
                }
                AppStream.DataChannel.PhotonDataChannel.GetInstance().SendGetUserLogonCertificateResponse(this.BuildDataChannelResponse(true));
            } else {
                // With a 10-second interval and 30 seconds allowed, polls happen about 10, 20 and
                // 30 seconds in, and the poll that finds no time left sends a failure response.
                if (this.RemainingPollingDurationSeconds > 0) {
                    Log.Info($"UserLogonCertificate is still not ISSUED. Current status: {this.userLogonCertificate?.status}. Next retry in {pollingTimer.Interval}ms");
                    pollingTimer.Start();
                } else {
                    Log.Warn("UserLogonCertificate polling has timed out.");
                    try {
                        AppStream.Log.PortalMetricsManager metricsManager = AppStream.Log.PortalMetricsManager.Instance;
                        metricsManager.AbortTimer("getUserLogonCertificateTime:windows");
                        metricsManager.AbortTimer("authenticateWithCertificateTime:windows");
                    } catch (Exception e) {
                        Log.Warn("Failed to abort CBA metrics timers", e);
                    }
                    // Disables the countdown here as well, ending all polling activity once
                    // failure is reported.
                    this.PollingCountdown.Enabled = false;
                    AppStream.DataChannel.PhotonDataChannel.GetInstance().SendGetUserLogonCertificateResponse(this.BuildDataChannelResponse(false));
                }
            }
        }
        
        public bool IsCertificateBasedAuthEnabled()
        {
            // True unless the directory status is DISABLED, so a missing session or missing
            // directory details count as enabled.
            return this.sessionModel?.InstanceDirectoryDetails?.status != AppStream.Api.Model.CertificateAuthorityStatus.DISABLED;
        }
        
        public bool IsCertificateIssued()
        {
            return this.userLogonCertificate?.status == AppStream.Api.Model.CertificateStatus.ISSUED;
        }

        public void SendUserLogonCertificate()
        {
            try
            {
                AppStream.Log.PortalMetricsManager metricsManager = AppStream.Log.PortalMetricsManager.Instance;
                // Both timers start here; a successful fetch stops the fetch timer, while a
                // polling time-out aborts both.
                metricsManager.StartTimer("authenticateWithCertificateTime:windows");
                metricsManager.StartTimer("getUserLogonCertificateTime:windows");
            } catch (Exception e)
            {
                Log.Warn("Failed to start CBA metrics timers", e);
            }

            try
            {
                this.GetCertificate().Wait();
            } catch (Exception e)
            {
                Log.Error("Unable to successfully call GetCertificate.", e);
            }

            if (IsCertificateIssued())
            {
                try
                {
                    AppStream.Log.PortalMetricsManager.Instance.StopTimer("getUserLogonCertificateTime:windows");
                } catch (Exception e)
                {
                    Log.Warn("Failed to stop cert fetch timer", e);
                }
                AppStream.DataChannel.PhotonDataChannel.GetInstance().SendGetUserLogonCertificateResponse(this.BuildDataChannelResponse(true));
            } else
            {
                // Uses the retry delay the API suggested, or 5 seconds when nothing was cached,
                // for example because the request threw.
                int pollingIntervalSeconds = (this.userLogonCertificate != null) ?
                        this.userLogonCertificate.retryTimeInSeconds : DefaultPollingIntervalSeconds;
                this.InitPolling(pollingIntervalSeconds, DefaultPollingTimeoutSeconds);
            }
        }

        private PhotonDataChannelMessages.GetUserLogonCertificateResponse BuildDataChannelResponse(bool success)
        {
            PhotonDataChannelMessages.GetUserLogonCertificateResponse response = new PhotonDataChannelMessages.GetUserLogonCertificateResponse();
            // Each response gets a fresh random request id.
            response.RequestId = Guid.NewGuid().ToString();
            response.Success = success;
            // A missing certificate or key becomes an empty string, which is what a failure
            // response carries.
            response.UserCert = (this.userLogonCertificate?.certificateInfo?.Certificate?.blob) ?? "";
            response.PrivateKey = (this.userLogonCertificate?.certificateInfo?.PrivateKey?.blob) ?? "";
            response.Username = AppStream.Model.AppStreamClientMetadataFactory.StartStreamingRequest.UserName ?? string.Empty;
            return response;
        }

        public void HandleCertificateAuthFallback(PhotonDataChannelMessages.CertificateAuthFallback fallbackType, AppStream.Components.FleetLoginControl fleetLoginControl, Dispatcher dispatcher)
        {
            // Invoke runs the body synchronously on the dispatcher's thread, so the login control
            // is touched only from its own thread.
            dispatcher.Invoke(() =>
            {
                Log.Info($"Handling certificate auth fallback. fallbackType: {fallbackType}");
                switch (fallbackType)
                {
                    case PhotonDataChannelMessages.CertificateAuthFallback.NONE:
                        Log.Info("User has directory login fallback disabled. Hiding password prompt and showing error message");
                        Failure_NoFallback?.Invoke(this, new TimeStampedEventArgs());
                        break;
                    
                    case PhotonDataChannelMessages.CertificateAuthFallback.ACCOUNT:
                    case PhotonDataChannelMessages.CertificateAuthFallback.ACCOUNT_WITH_CAC_CHECK:
                        // ACCOUNT gives hasAdminFallback true and showCacCheck false;
                        // ACCOUNT_WITH_CAC_CHECK gives the reverse.
                        bool hasAdminFallback = PhotonDataChannelMessages.CertificateAuthFallback.ACCOUNT.Equals(fallbackType);
                        bool showCacCheck = PhotonDataChannelMessages.CertificateAuthFallback.ACCOUNT_WITH_CAC_CHECK.Equals(fallbackType);
                        fleetLoginControl.EnableInputs(true);
                        fleetLoginControl.UserName = AppStream.Model.AppStreamClientMetadataFactory.StartStreamingRequest.UserName;
                        fleetLoginControl.SetAuthType(hasAdminFallback, showCacCheck);
                        break;
                    
                    default:
                        Log.Warn($"Unexpected CertificateAuthFallback type: {fallbackType}");
                        break;
                }
            });
        }

        public string GetLogonFailureErrorMessage(PhotonDataChannelMessages.LogonResultMessage msg){
            // Only the two account fallbacks get the fallback message; NONE and any other value
            // get the no-fallback text.
            switch (msg.CertificateAuthFallback)
            {
                case PhotonDataChannelMessages.CertificateAuthFallback.ACCOUNT:
                case PhotonDataChannelMessages.CertificateAuthFallback.ACCOUNT_WITH_CAC_CHECK:
                    return Properties.Resources.CertificateAuthErrorFallback;
                default:
                    return Properties.Resources.CertificateAuthErrorNoFallback;
            }
        }
    }
}
