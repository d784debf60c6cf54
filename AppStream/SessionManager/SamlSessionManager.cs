/*
 * A single process-wide instance holds the current sign-in session; callers set, read and clear it
 * under one lock, and the extension SSO pipe records the SSO host on it.
 */
using AppStream.SessionManager.Entity;

namespace AppStream.SessionManager
{
    /// <summary>
    /// Holds the EUC SAML sign-in in progress for the process.
    /// </summary>
    public class SamlSessionManager : ISamlSessionManagerWithUpdate
    {
        private static readonly SamlSessionManager Instance = new SamlSessionManager();

        /// <summary>
        /// The lock covers swapping the reference, not the Session's own properties, which callers
        /// change without it.
        /// </summary>
        private readonly object _sessionLock = new object();
        private Session _currentSession;

        public static SamlSessionManager GetInstance()
        {
            return Instance;
        }

        public Session CurrentSession
        {
            get
            {
                lock (_sessionLock)
                {
                    return _currentSession;
                }
            }
        }

        public void BeginNewSession(Session session)
        {
            lock (_sessionLock)
            {
                _currentSession = session;
            }
        }

        public void ClearSession()
        {
            lock (_sessionLock)
            {
                _currentSession = null;
            }
        }
    }
}
