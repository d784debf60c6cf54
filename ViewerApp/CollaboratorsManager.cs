using DcvWpf;

namespace ViewerApp
{
    /// <summary>
    /// The session's collaborators, kept per connection by the WindowsSession.
    /// </summary>
    public class CollaboratorsManager
    {
        private readonly IDcvConnection _connection;

        /// <summary>
        /// Keeps the given connection as is; nothing else is done here.
        /// </summary>
        public CollaboratorsManager(IDcvConnection connection)
        {
            _connection = connection;
        }
    }
}
