/*
 * Abstracts the byte-level link under the data channel. Payloads go out through a cancellable
 * async send, while incoming bytes and open/close transitions arrive through events.
 */
using DcvWpf;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AppStream.DataChannel
{
    internal interface IPhotonDataChannelTransport
    {
        CustomComponent Component { get; }

        event Action<byte[]> MessageReceived;
        event Action Opened;
        event Action Closed;

        Task SendMessageAsync(byte[] payload, CancellationToken cancellationToken);
    }
}
