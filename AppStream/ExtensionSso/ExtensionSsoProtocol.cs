using System;
using Microsoft.Win32;

namespace AppStream.ExtensionSso
{
	/// <summary>
	/// Constants and checks shared by the extension SSO relay and the client.
	/// </summary>
	public static class ExtensionSsoProtocol
	{
		/// <summary>
		/// Origins allowed to launch the relay.
		/// </summary>
		public static readonly string[] AllowedOrigins = { "chrome-extension://oohmdhdmoeappifhkjbmhmjfgdgdjjmg/" };

		/// <summary>Pipe name for a session; the relay and the client must agree on it.</summary>
		public static string PipeNameFor(string sessionId) { return "appstream-ext-sso-" + sessionId; }

		/// <summary>
		/// Session ids are passed in URLs and pipe names, so they must be canonical GUIDs and nothing else.
		/// </summary>
		public static bool IsValidSessionId(string sessionId)
		{
			// Both checks are needed. The length pins the string to the 36-character hyphenated
			// form, and TryParseExact "D" confirms the 8-4-4-4-12 hex layout. The id is
			// concatenated into a pipe name, so nothing outside that form may pass.
			return sessionId != null
				&& sessionId.Length == 36
				&& Guid.TryParseExact(sessionId, "D", out _);
		}

		/// <summary>
		/// True when the current process has been marked as the relay process via <see cref="MarkRelayProcess"/>.
		/// </summary>
		public static bool IsRelayProcess { get; private set; }

		/// <summary>
		/// Only ever sets the flag and never clears it, so once marked it holds for the rest of the
		/// process.
		/// </summary>
		public static void MarkRelayProcess() { IsRelayProcess = true; }

		public static bool IsRelayLaunch(string[] args)
		{
			// Only the first argument is checked as the origin. Later arguments are ignored, and
			// no arguments means this is not a relay launch.
			return args != null && args.Length > 0 && IsAllowedOrigin(args[0]);
		}

		/// <summary>
		/// Exact origin match only.
		/// </summary>
		public static bool IsAllowedOrigin(string origin)
		{
			// Ordinal and case-sensitive, so the trailing slash and letter case must match the
			// listed origin exactly.
			return origin != null && Array.Exists(AllowedOrigins, allowed => allowed == origin);
		}

		/// <summary>
		/// Machine setting overrides the per-user setting: HKLM decides when it holds "true" or "false"; only
		/// when HKLM has no valid value does HKCU decide. Anything else means off.
		/// <paramref name="hklm"/>/<paramref name="hkcu"/> return the raw value (null when absent). A reader that
		/// throws is treated like an absent value.
		/// </summary>
		internal static bool IsSwitchOn(Func<string> hklm, Func<string> hkcu)
		{
			bool? fromHklm = Parse(hklm);
			if (fromHklm != null)
			{
				return fromHklm.Value;
			}
			// HKCU is read only when HKLM gave no "true" or "false". An HKLM "false" cannot be
			// overridden per user.
			return Parse(hkcu) == true;
		}

		private static bool? Parse(Func<string> read)
		{
			try
			{
				string value = read();
				// Ordinal comparison, so "True" or "TRUE" is inconclusive, not on.
				if (string.Equals(value, "true", StringComparison.Ordinal))
				{
					return true;
				}
				if (string.Equals(value, "false", StringComparison.Ordinal))
				{
					return false;
				}
				return null;
			}
			catch (Exception)
			{
				// Key unreadable: treated as absent, i.e. inconclusive.
				return null;
			}
		}

		private static string ReadSwitch(RegistryKey hive)
		{
			using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Amazon\AppStream Client"))
			{
				// A missing key or value yields null. A non-string value goes through ToString, so
				// a DWORD 1 becomes "1", which counts as inconclusive.
				return key?.GetValue("UseExtensionSso")?.ToString();
			}
		}

		/// <summary>
		/// True when the UseExtensionSso switch is on. The rule lives in
		/// <see cref="IsSwitchOn(Func{string}, Func{string})"/>; this wrapper reads the actual registry keys.
		/// </summary>
		public static bool IsSwitchOn()
		{
			return IsSwitchOn(() => ReadSwitch(Registry.LocalMachine), () => ReadSwitch(Registry.CurrentUser));
		}
	}
}
