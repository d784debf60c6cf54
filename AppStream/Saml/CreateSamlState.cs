/*
 * Starts a SAML session for the given id: a fresh PKCE verifier is kept on the session begun in
 * the shared SamlSessionManager instance, and only its S256 challenge, with the session id, goes
 * out in a Base64 string.
 */
using System;
using System.Text;
using AppStream.Api.Auth.Saml.Pkce;
using AppStream.SessionManager;
using AppStream.SessionManager.Entity;
using log4net;

namespace AppStream.Saml
{
    public class CreateSamlState
    {
        private static readonly ILog Log =
            LogManager.GetLogger(typeof(AppConfigurationManager));

        private SamlSessionManager sessionManager;

        public string GetSamlState(string sessionId)
        {
            Log.Info("Generating PKCE Code and Verifier for sessionId: " + sessionId);
            string pkceCodeVerifier = PkceCodeGenerator.GenerateRandomCodeVerifier();
            string pkceCodeChallenge =
                PkceCodeGenerator.GenerateCodeChallenge(pkceCodeVerifier, PkceCodeGenerator.CodeChallengeMethod.S256);

            Log.Info("Initializing SAML Session Manager");
            sessionManager = SamlSessionManager.GetInstance();
            // The session is begun before the verifier is assigned, so the verifier is set on
            // CurrentSession after the switch to this id.
            sessionManager.BeginNewSession(new Session(sessionId));
            sessionManager.CurrentSession.PkceCodeVerifier = pkceCodeVerifier;
            Log.Info("Creating SAML State");
            return CreateEncodedQueryString(pkceCodeChallenge, sessionId);
        }

        private static string EncodeToBase64String(string input)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
        }

        private static string CreateEncodedQueryString(
            string pkceCodeChallenge, string sessionId)
        {
            // For challenge "X" and sessionId "s1", content is "pkcecode=X&sessionid=s1", then
            // Base64 of its UTF-8 bytes; values are inserted as given, without URL encoding.
            string format = "{0}={1}&{2}={3}";
            string content;
            content = string.Format(format, "pkcecode", pkceCodeChallenge, "sessionid", sessionId);
            return EncodeToBase64String(content);
        }

    }
}
