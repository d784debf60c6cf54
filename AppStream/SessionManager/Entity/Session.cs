namespace AppStream.SessionManager.Entity
{
    /// <summary>
    /// One EUC SAML sign-in: the session id sent to the sign-in page, its PKCE code verifier and the SSO host it was sent to.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Fixed at construction. The PKCE verifier and the SSO host are filled in later during the
        /// sign-in.
        /// </summary>
        public string SessionId { get; }

        public string PkceCodeVerifier { get; set; }

        public string EucSsoHost { get; set; }

        public Session(string sessionId)
        {
            SessionId = sessionId;
        }
    }
}
