/*
 * Connects to the pipe named for the session and writes the message as one UTF-8 line with no
 * byte-order mark, which the server reads with ReadLine. Failures, including no server within 10
 * s, are logged rather than thrown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using log4net;

namespace AppStream.NamedPipe
{
    /// <summary>
    /// Sends the EUC SAML result URL to the client instance waiting on the session's <see cref="NamedPipeServer"/>.
    /// </summary>
    public class NamedPipeClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(NamedPipeClient));

        private const int ConnectTimeoutInMillis = 10000;

        public void SendMessage(string message, string sessionId)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", NamedPipeServer.PipeNameFor(sessionId),
                    PipeDirection.Out, PipeOptions.CurrentUserOnly))
                {
                    // Throws TimeoutException if no server accepts within 10 s.
                    pipe.Connect(ConnectTimeoutInMillis);
                    using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false)))
                    {
                        writer.WriteLine(message);
                    }
                }
                Log.Info("Sent the EUC SAML result to the waiting client.");
            }
            catch (Exception e)
            {
                Log.Error("Failed to send the EUC SAML result to the waiting client", e);
            }
        }
    }
}
