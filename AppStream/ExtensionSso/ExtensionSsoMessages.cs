using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AppStream.ExtensionSso
{
	/// <summary>
	/// The JSON messages of the extension SSO relay: {"type":"connect","sessionId":…} from the extension,
	/// Ready to both sides, LoadSsoUrl from the client, SsoResult or SsoError from the extension, Error to the extension.
	/// </summary>
	public static class ExtensionSsoMessages
	{
		/// <summary>The "type" of a message, or null when it is not a JSON object with a string type.</summary>
		public static string GetMessageType(string json, out JObject message)
		{
			message = null;
			try
			{
				// DateParseHandling.None keeps date-like values as strings, so GetString still
				// returns them. A null input parses as empty text, which throws and yields null.
				using (JsonTextReader reader = new JsonTextReader(new StringReader(json ?? "")) { DateParseHandling = DateParseHandling.None })
				{
					message = JObject.Load(reader);
				}
			}
			catch (JsonException)
			{
				// Text that is not a JSON object also ends here, because JObject.Load throws for
				// it.
				return null;
			}
			return GetString(message, "type");
		}

		/// <summary>A string property of a message, or null when absent or not a string.</summary>
		public static string GetString(JObject message, string name)
		{
			JToken token = message?[name];
			return token != null && token.Type == JTokenType.String ? (string)token : null;
		}

		public static string ErrorMessage(string reason)
		{
			return new JObject { ["type"] = "Error", ["reason"] = reason }.ToString(Formatting.None);
		}

		public static string Message(string type)
		{
			return new JObject { ["type"] = type }.ToString(Formatting.None);
		}

		public static string LoadSsoUrl(string url)
		{
			return new JObject { ["type"] = "LoadSsoUrl", ["url"] = url }.ToString(Formatting.None);
		}

		/// <summary>The client may only ask the extension to load an https URL.</summary>
		public static bool IsValidClientMessage(string line)
		{
			// Count == 2 rejects any property beyond "type" and "url".
			return GetMessageType(line, out JObject message) == "LoadSsoUrl"
				&& message.Count == 2
				&& Uri.TryCreate(GetString(message, "url"), UriKind.Absolute, out Uri url)
				&& url.Scheme == Uri.UriSchemeHttps;
		}

		/// <summary>"SsoResult" (with a url) or "SsoError" (with a reason) when the extension's message may pass; otherwise null.</summary>
		public static string ValidateExtensionMessage(string line)
		{
			string type = GetMessageType(line, out JObject message);
			// An empty url is rejected, but an empty reason on an SsoError passes.
			if (type == "SsoResult" && !string.IsNullOrEmpty(GetString(message, "url")))
			{
				return type;
			}
			if (type == "SsoError" && GetString(message, "reason") != null)
			{
				return type;
			}
			return null;
		}
	}
}
