/*
 * Supplies transport instances through a single Create method, so callers need not construct one
 * themselves.
 */
namespace AppStream.DataChannel
{
    internal interface IPhotonDataChannelTransportFactory
    {
        IPhotonDataChannelTransport Create();
    }
}
