using System;
using AppStream.SessionManager;
using AppStream.SessionManager.Entity;
using log4net;

namespace AppStream.ExtensionSso
{
	/// <summary>
	/// Hands a result URL relayed from the extension to the client's EUC SAML flow once it passes the trust checks.
	/// </summary>
	public static class ExtensionSsoHandoff
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ExtensionSsoHandoff));

		/// <summary>
		/// Checks <paramref name="resultUrl"/> against the current SAML session and passes it to <paramref name="start"/>.
		/// On failure <paramref name="reason"/> names the check or step that failed; <paramref name="failedWithinHandoff"/>
		/// tells whether <paramref name="start"/> failed after <paramref name="navigationStarted"/> reports a navigation.
		/// </summary>
		public static bool TryHandOff(ISamlSessionManager sessionManager, string resultUrl, Action<string> start,
			Func<bool> navigationStarted, out string reason, out bool failedWithinHandoff)
		{
			// Set first so that every return path except a failed start leaves it false.
			failedWithinHandoff = false;
			// A missing session manager is treated the same as a missing session.
			Session session = sessionManager?.CurrentSession;
			if (session == null)
			{
				reason = "no_session";
				Log.Error("Extension SSO result received without a SAML session.");
				return false;
			}

			// The check returns null when the URL passes; any other value is the reason, which is
			// also logged.
			reason = ExtensionSsoResultCheck.CheckResultUrl(resultUrl, session.SessionId, session.EucSsoHost);
			if (reason != null)
			{
				Log.Error("Extension SSO result URL rejected (" + reason + ").");
				return false;
			}

			try
			{
				start(resultUrl);
				// On success, reason keeps the null returned by the check.
				return true;
			}
			catch (Exception e)
			{
				reason = "start_failed";
				// Asked only after start throws, so it tells whether the failure came after the
				// navigation began.
				failedWithinHandoff = navigationStarted();
				Log.Error("Starting the streaming session from the extension SSO result failed (" + e.GetType().Name + ").");
				return false;
			}
		}
	}
}
