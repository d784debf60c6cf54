/*
 * Separates read-only access to the current session from a wider interface that can also start or
 * clear a session, so consumers can receive only the narrower one.
 */
using AppStream.SessionManager.Entity;

namespace AppStream.SessionManager
{
    public interface ISamlSessionManager
    {
        Session CurrentSession { get; }
    }

    public interface ISamlSessionManagerWithUpdate : ISamlSessionManager
    {
        void BeginNewSession(Session session);
        void ClearSession();
    }
}
