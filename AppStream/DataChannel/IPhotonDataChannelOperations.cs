/*
 * Declares the request/response operations sent over the data channel. Each method takes a request
 * object and returns a task that completes with the matching message type, so callers await one
 * reply per request.
 */
using Photon.DataChannel.Messages;
using System.Threading.Tasks;

namespace AppStream.DataChannel
{
    internal interface IPhotonDataChannelOperations
    {
        Task<LaunchAppMessage> LaunchApp(LaunchAppRequest request);

        Task<SetStorageOAuthCredentialsMessage> SetStorageOAuthCredentials(
            SetStorageOAuthCredentialsRequest request);

        Task<SetS3DriveInformationMessage> SetS3DriveInformation(SetS3DriveInformationRequest request);

        Task<SetRegionalSettingsMessage> SetRegionalSettings(SetRegionalSettingsRequest request);

        Task<GetSupportedRegionalSettingsMessage> GetSupportedRegionalSettings(GetSupportedRegionalSettingsRequest request);
    }
}
