/*
 * Plain exception that PhotonDataChannel throws when a reply has the wrong message type or cannot
 * be found after its wait event fires.
 */
using System;

namespace AppStream.DataChannel
{
    public class InternalException : Exception
    {
        public InternalException()
        {
        }

        public InternalException(string message)
            : base(message)
        {
        }

        public InternalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
