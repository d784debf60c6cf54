using System;
using System.Text.RegularExpressions;
using System.Web;

namespace AppStream.ExtensionSso
{
	/// <summary>
	/// Trust checks on the relayed RelayState URL before the client loads it, written as plain string functions.
	/// </summary>
	public static class ExtensionSsoResultCheck
	{
		// SSO host: optional -fips, a region label, and one of the partition suffixes.
		private static readonly Regex EucSsoHost = new Regex(
			@"\Aappstream2\.euc-sso(?<fips>-fips)?\.(?<region>[a-z0-9-]+)\.(?<suffix>aws\.amazon\.com|amazonaws-us-gov\.com|c2shome\.ic\.gov|sc2shome\.sgov\.gov)\z",
			RegexOptions.CultureInvariant);

		/// <summary>
		/// Exactly one DNS label: 1–63 characters of letters, digits and hyphens, with no hyphen at
		/// either end. Since there are no dots, only one level under the portal host is accepted.
		/// </summary>
		private static readonly Regex PortalPrefixLabel = new Regex(
			@"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\z",
			RegexOptions.CultureInvariant);

		/// <summary>
		/// Portal host that belongs to the given SSO host; empty when the SSO host is not recognised.
		/// </summary>
		public static string[] PortalHostsFor(string eucSsoHost)
		{
			// The host is lowercased before matching. A null or unrecognised host gives an empty
			// array, so IsPortalHostFor then returns false.
			Match m = EucSsoHost.Match((eucSsoHost ?? "").ToLowerInvariant());
			if (!m.Success)
			{
				return Array.Empty<string>();
			}
			string tail = m.Groups["region"].Value + "." + m.Groups["suffix"].Value;
			// For example, appstream2.euc-sso-fips.us-east-1.aws.amazon.com maps to
			// appstream2-fips.us-east-1.aws.amazon.com.
			return new[] { (m.Groups["fips"].Success ? "appstream2-fips." : "appstream2.") + tail };
		}

		/// <summary>True when host is the portal host or a single label under it.</summary>
		public static bool IsPortalHostFor(string host, string eucSsoHost)
		{
			if (string.IsNullOrEmpty(host))
			{
				return false;
			}
			host = host.ToLowerInvariant();
			foreach (string portal in PortalHostsFor(eucSsoHost))
			{
				if (host == portal)
				{
					return true;
				}
				// For example, "x.appstream2.us-east-1.aws.amazon.com" passes with prefix "x".
				// "a.b.appstream2…" fails because "a.b" contains a dot.
				if (host.EndsWith("." + portal, StringComparison.Ordinal)
					&& PortalPrefixLabel.IsMatch(host.Substring(0, host.Length - portal.Length - 1)))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Result URL checks on the RelayState URL:
		/// - https only, default port, no user info;
		/// - portal host; /saml2 path exactly;
		/// - exactly one non-empty code, and exactly one sessionid equal to expectedSessionId (bare tokens without '=' are rejected).
		/// Returns null on success, otherwise an error token (parse/scheme/host/path/sessionid/code) for logs and tests.
		/// </summary>
		public static string CheckResultUrl(string url, string expectedSessionId, string eucSsoHost)
		{
			Uri u;
			if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u))
			{
				return "parse";
			}
			// An explicit :443 still counts as the default port. Any other port is rejected.
			if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort || u.UserInfo.Length > 0)
			{
				return "scheme";
			}
			if (!IsPortalHostFor(u.Host, eucSsoHost))
			{
				return "host";
			}
			if (u.AbsolutePath != "/saml2")
			{
				return "path";
			}
			System.Collections.Specialized.NameValueCollection query = HttpUtility.ParseQueryString(u.Query);
			// Tokens without '=' are collected under the null key. For example, "?code&code=1"
			// puts "code" there, and HasBare rejects it.
			string[] bare = query.GetValues(null) ?? new string[0];
			bool HasBare(string name)
			{
				return Array.Exists(bare, t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase));
			}
			string[] sessionIds = query.GetValues("sessionid");
			if (HasBare("sessionid") || sessionIds == null || sessionIds.Length != 1)
			{
				return "sessionid";
			}
			// Compared case-insensitively, so the same GUID in upper or lower case still matches.
			if (!string.Equals(sessionIds[0], expectedSessionId, StringComparison.OrdinalIgnoreCase))
			{
				return "sessionid";
			}
			string[] codes = query.GetValues("code");
			// "code=" with an empty value is rejected like a missing code.
			if (HasBare("code") || codes == null || codes.Length != 1 || string.IsNullOrEmpty(codes[0]))
			{
				return "code";
			}
			return null;
		}
	}
}
