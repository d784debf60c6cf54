/*
 * Keeps a user ID token cookie fresh for userpool sessions through a static facade over one shared
 * core. Init stores the session state under a lock and then refreshes the token. A successful
 * refresh sets the cookie and arms a timer, and each timer tick runs another refresh. Each stop
 * bumps a generation counter. Every refresh captures the generation and rechecks it after each
 * await and before changing shared state, so work from a stopped or replaced session is dropped.
 * After the final failed attempt, RefreshFailed handlers are notified.
 */
using AppStream.Api;
using AppStream.Model;
using System;
using System.Threading.Tasks;
using AppStream.Properties;
using log4net;




namespace AppStream.Userpool {
	public static class UserpoolSessionAuth {
		/// <summary>
		/// Occurs when userpool token refresh repeatedly fails.
		/// </summary>
		public static event EventHandler<UserpoolSessionAuth.UserPoolAuthRefreshFailedEventArgs> RefreshFailed {
			// Handlers attach to the single static core, so they stay subscribed across Init and
			// Stop calls.
			add => Core.RefreshFailed += value;
			remove => Core.RefreshFailed -= value;
		}

		/// <summary>
		/// Initializes the service that periodically refreshes user ID token and its cookie
		/// for connecting to userpool sessions.
		/// </summary>
		/// <param name="apiClient">The streaming API</param>
		/// <param name="endpoint">The sterling streaming endpoint Uri</param>
		/// <param name="userPoolInfo">The userpool token refresh info required by cognito</param>
		public static void InitUserpoolRefresh(PhotonPortalApiClient apiClient, string endpoint, UserPoolInfo userPoolInfo, string region) {
			// The core's Task is not returned, so callers cannot await or observe the first
			// refresh.
			Core.InitUserpoolRefresh(apiClient, endpoint, userPoolInfo, region);
		}

		/// <summary>
		/// Stops the service that attempts to refresh and update cookies with ID token for connecting to userpool sessions.
		/// </summary>
		public static void StopUserpoolRefresh() {
			Core.StopUserpoolRefresh();
		}

		/// <summary>
		/// Validates the userpool token refresh parameters for correctness.
		/// </summary>
		/// <returns><c>true</c>, if parameters are valid, <c>false</c> otherwise.</returns>
		/// <param name="userPoolInfo">User Pool Info</param>
		public static bool IsUserpoolInfoValid(UserPoolInfo userPoolInfo) {
			// Whitespace-only fields count as missing, the same as null.
			if (userPoolInfo == null || String.IsNullOrWhiteSpace(userPoolInfo.ClientId) || String.IsNullOrWhiteSpace(userPoolInfo.RefreshToken) || String.IsNullOrWhiteSpace(userPoolInfo.Username) || String.IsNullOrWhiteSpace(userPoolInfo.UserPoolId)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// One instance serves every caller, and its constructor subscribes to the timer's Elapsed
		/// event.
		/// </summary>
		private static readonly UserPoolSessionAuthCore Core = new UserPoolSessionAuthCore(new UserPoolTokenService(), new UserPoolSessionTimer(), new UserPoolSessionDelay());

		public class UserPoolAuthRefreshFailedEventArgs : EventArgs {
			public string FailureText { get; set; }
			public string FailureTitle { get; set; }
			public string ButtonText { get; set; }
		}

		public class UserpoolEnabledEventArgs : EventArgs {
			public string Username { get; set; }
		}
	}
}

namespace AppStream.Userpool
{
	internal sealed class UserPoolSessionAuthCore
	{
		private readonly IUserPoolTokenService tokenService;
		private readonly IUserPoolSessionTimer refreshTimer;
		private readonly IUserPoolSessionDelay retryDelay;
		private const string ControlledAutoUpdateRegionPrefix = "website-";
		private UserPoolInfo userPoolInfo;
		private string apiEndpoint;
		private string region;
		private string cognitoCookieDomain;
		private PhotonPortalApiClient apiClient;
		/// <summary>
		/// Incremented on every stop, including the stop inside Init. A refresh whose captured
		/// value differs from this one exits without touching the cookie, the timer or the
		/// handlers.
		/// </summary>
		private long refreshGeneration;

		/// <summary>
		/// Guards every mutable field above, so that a snapshot of the session state is taken as a
		/// consistent whole.
		/// </summary>
		private readonly object refreshStateLock = new object();

		internal UserPoolSessionAuthCore(IUserPoolTokenService tokenService,
			IUserPoolSessionTimer refreshTimer,
			IUserPoolSessionDelay retryDelay)
		{
			this.tokenService = tokenService;
			this.refreshTimer = refreshTimer;
			this.retryDelay = retryDelay;
			this.refreshTimer.Elapsed += this.OnRefreshTimerElapsed;
		}

		internal event EventHandler<UserpoolSessionAuth.UserPoolAuthRefreshFailedEventArgs> RefreshFailed;

		internal Task InitUserpoolRefresh(PhotonPortalApiClient apiClient, string endpoint, UserPoolInfo userPoolInfo, string region)
		{
			// For example, "website-us-east-1" becomes "us-east-1". The prefix match ignores case,
			// and null passes through unchanged.
			region = SanitizeRegion(region);
			string cognitoCookieDomain;
			long generation;
			lock (this.refreshStateLock)
			{
				// Stopping first bumps the generation, so a loop from the previous session exits
				// at its next check. The generation captured below is the new value.
				this.StopUserpoolRefreshLocked();
				// The endpoint's host becomes the cookie domain. A malformed endpoint makes
				// UriBuilder throw here, after the old session has already been stopped.
				cognitoCookieDomain = new UriBuilder(endpoint).Host;
				this.userPoolInfo = userPoolInfo;
				this.region = region;
				this.apiEndpoint = endpoint;
				this.cognitoCookieDomain = cognitoCookieDomain;
				this.apiClient = apiClient;
				generation = this.refreshGeneration;
			}

			// State is stored even when the info is invalid, so later timer-driven refreshes also
			// find nothing to do.
			if (!UserpoolSessionAuth.IsUserpoolInfoValid(userPoolInfo))
			{
				Log.Info("Session is not userpool. Not starting refresh");
				return Task.CompletedTask;
			}

			return this.RefreshUserpoolCookiesForSessionAsync(generation, userPoolInfo, region, cognitoCookieDomain, apiClient);
		}

		private static string SanitizeRegion(string region)
		{
			if (region == null || !region.StartsWith(ControlledAutoUpdateRegionPrefix, StringComparison.OrdinalIgnoreCase))
			{
				return region;
			}

			var sanitizedRegion = region.Substring(ControlledAutoUpdateRegionPrefix.Length);
			Log.Info($"Stripped '{ControlledAutoUpdateRegionPrefix}' prefix from portal region '{region}'. Using '{sanitizedRegion}' for userpool refresh.");
			return sanitizedRegion;
		}

		internal void StopUserpoolRefresh()
		{
			lock (this.refreshStateLock)
			{
				this.StopUserpoolRefreshLocked();
			}
		}

		private void StopUserpoolRefreshLocked()
		{
			this.refreshGeneration += 1;
			this.cognitoCookieDomain = null;
			this.userPoolInfo = null;
			this.region = null;
			this.apiClient = null;
			this.apiEndpoint = null;
			if (this.refreshTimer.Enabled)
			{
				this.refreshTimer.Stop();
			}
		}

		internal Task RefreshUserpoolCookiesAsync()
		{
			long generation;
			UserPoolInfo userPoolInfo;
			string region;
			string cognitoCookieDomain;
			PhotonPortalApiClient apiClient;
			// Takes a snapshot under the lock, so a refresh uses one session's values even if Init
			// or Stop runs concurrently.
			lock (this.refreshStateLock)
			{
				generation = this.refreshGeneration;
				userPoolInfo = this.userPoolInfo;
				region = this.region;
				cognitoCookieDomain = this.cognitoCookieDomain;
				apiClient = this.apiClient;
			}
			if (!UserpoolSessionAuth.IsUserpoolInfoValid(userPoolInfo))
			{
				return Task.CompletedTask;
			}
			return this.RefreshUserpoolCookiesForSessionAsync(generation, userPoolInfo, region, cognitoCookieDomain, apiClient);
		}

		private async Task RefreshUserpoolCookiesForSessionAsync(
			long generation,
			UserPoolInfo userPoolInfo,
			string region,
			string cognitoCookieDomain,
			PhotonPortalApiClient apiClient)
		{
			var tries = 0;
			// Makes at most userpoolTokenRefreshRetries attempts and stops after the first
			// success.
			while (tries < userpoolTokenRefreshRetries)
			{
				if (!this.IsCurrentRefresh(generation))
				{
					return;
				}

				try
				{
					var newIdToken = await this.tokenService.RefreshTokenAsync(userPoolInfo, region);
					if (!this.IsCurrentRefresh(generation))
					{
						return;
					}

					// The interval and the encrypted token are computed outside the lock. The
					// cookie and timer are then set under the lock only if the session is still
					// current, so a Stop that runs meanwhile is not undone by restarting the
					// timer.
					var refreshTimeMs = this.tokenService.GetRefreshTimeMs(newIdToken);
					var encryptedToken = this.tokenService.GetEncryptedIdToken(apiClient, newIdToken);
					lock (this.refreshStateLock)
					{
						if (generation != this.refreshGeneration)
						{
							return;
						}

						this.tokenService.SetCookie(cognitoCookieDomain, encryptedToken);
						this.SetAndStartUserpoolRefreshTimerInterval(refreshTimeMs);
					}

					break;
				}
				catch (Exception exception)
				{
					lock (this.refreshStateLock)
					{
						if (generation != this.refreshGeneration)
						{
							return;
						}

						// Stopping the timer keeps a tick from starting a second refresh while
						// this loop is retrying.
						this.refreshTimer.Stop();
					}

					Log.Warn("Caught exception while refreshing userpool token cookies. Retrying.", exception);
					tries += 1;
					// With 3 retries, attempts fail at about 0 s, 60 s and 120 s. Only after the
					// third failure are handlers notified.
					if (tries >= userpoolTokenRefreshRetries)
					{
						EventHandler<UserpoolSessionAuth.UserPoolAuthRefreshFailedEventArgs> refreshFailed;
						lock (this.refreshStateLock)
						{
							if (generation != this.refreshGeneration)
							{
								return;
							}

							// The handler is copied under the lock but invoked outside it, so
							// handler code does not run while holding the state lock.
							refreshFailed = this.RefreshFailed;
						}

						Log.Error("Failed to refresh userpool tokens. Showing error dialog");
						try
						{
							// The sender is null because the event belongs to a static facade. An
							// exception from a handler is logged and does not escape the loop.
							refreshFailed?.Invoke(null, new UserpoolSessionAuth.UserPoolAuthRefreshFailedEventArgs()
							{
								FailureText = Properties.Resources.UserpoolRefreshFailedText,
								FailureTitle = Properties.Resources.UserpoolRefreshFailedTitle,
								ButtonText = Resources.ButtonTextOk
							});
						}
						catch (Exception handlerException)
						{
							Log.Error("Userpool refresh failure handler threw an exception.", handlerException);
						}

						return;
					}

					// The delay goes through an injected abstraction rather than calling
					// Task.Delay directly.
					await this.retryDelay.DelayAsync(TimeSpan.FromMilliseconds(userpoolTokenRefreshRetryDelayMs));
				}
			}
		}

		private bool IsCurrentRefresh(long generation)
		{
			lock (this.refreshStateLock)
			{
				return generation == this.refreshGeneration;
			}
		}

		private void OnRefreshTimerElapsed(object sender, EventArgs args) {
			// Each tick refreshes with whatever session state is current. The returned Task is not
			// awaited.
			this.RefreshUserpoolCookiesAsync();
		}

		/// <summary>
		/// The interval is in milliseconds, and the log truncates it to whole minutes. For example,
		/// 3,540,000 ms logs as 59, and 90,000 ms logs as 1.
		/// </summary>
		private void SetAndStartUserpoolRefreshTimerInterval(double interval) {
			var intervalMinutes = (int)((interval / 1000) / 60);
			Log.Info($"Setting userpool refreshTimer with interval of {intervalMinutes} minutes. Will refresh at {DateTime.UtcNow.AddMilliseconds(interval)}");
			this.refreshTimer.Interval = interval;
			if (!this.refreshTimer.Enabled) {
				this.refreshTimer.Start();
			}
		}

		private static readonly ILog Log = LogManager.GetLogger(typeof(UserpoolSessionAuth));

		//Keep 3 retries with 60s delays as default.
		private static readonly int userpoolTokenRefreshRetries = 3;
		/// <summary>
		/// 60,000 ms is 60 seconds between attempts.
		/// </summary>
		private static readonly int userpoolTokenRefreshRetryDelayMs = 60000;

	}
}
namespace AppStream.Userpool
{
	/// <summary>
	/// A thin adapter that forwards each call to UserPoolTokenUtils, so the core can be given
	/// another implementation.
	/// </summary>
	internal sealed class UserPoolTokenService : IUserPoolTokenService
	{
		public async Task<string> RefreshTokenAsync(UserPoolInfo userPoolInfo, string region)
		{
			// With ConfigureAwait(false), the continuation does not have to resume on the caller's
			// synchronization context.
			var initiateAuthResponse = await ViewerApp.Utils.UserPoolTokenUtils.MakeUserpoolTokenRefreshCall(userPoolInfo, region).ConfigureAwait(false);
			return initiateAuthResponse.AuthenticationResult.IdToken;
		}

		public double GetRefreshTimeMs(string idToken)
		{
			return ViewerApp.Utils.UserPoolTokenUtils.GetUserpoolTokenRefreshTimeMs(idToken);
		}

		public string GetEncryptedIdToken(PhotonPortalApiClient apiClient, string idToken)
		{
			return ViewerApp.Utils.UserPoolTokenUtils.GetEncryptedIdToken(apiClient, idToken);
		}

		public void SetCookie(string domain, string encryptedIdToken)
		{
			ViewerApp.Utils.UserPoolTokenUtils.SetCookieJarUserpoolCookies(domain, encryptedIdToken);
		}
	}

	internal sealed class UserPoolSessionDelay : IUserPoolSessionDelay
	{
		public Task DelayAsync(TimeSpan delay)
		{
			return Task.Delay(delay);
		}
	}

	/// <summary>
	/// Wraps System.Timers.Timer, which raises Elapsed on a thread-pool thread and, with its
	/// default AutoReset, repeats until stopped. Ticks are re-raised with this wrapper as the
	/// sender and with empty args.
	/// </summary>
	internal sealed class UserPoolSessionTimer : IUserPoolSessionTimer
	{
		private readonly System.Timers.Timer timer = new System.Timers.Timer();

		internal UserPoolSessionTimer()
		{
			this.timer.Elapsed += (sender, args) => this.Elapsed?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler Elapsed;

		public bool Enabled => this.timer.Enabled;

		public double Interval
		{
			get => this.timer.Interval;
			set => this.timer.Interval = value;
		}

		public void Start() => this.timer.Start();
		public void Stop() => this.timer.Stop();
	}
}
