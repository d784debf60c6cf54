/*
 * Checks that PhotonDataChannelExtension turns the storage details of a StartStreamingRequest into
 * data channel calls, using a fake operations object that only records what it is asked. Of three
 * OAuth entries, only the two with known storage types become SetStorageOAuthCredentials calls,
 * with their millisecond expirations converted to seconds. The S3 details become one
 * SetS3DriveInformation call.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppStream.DataChannel;
using AppStream.Model;
using Photon.DataChannel.Messages;
using Xunit;

namespace Program.Tests.AppStream.Channel
{
    public class SessionSetupTests
    {
        /// <summary>
        /// Records the two storage requests in ConcurrentBags, which accept concurrent adds but
        /// keep no order; every other operation returns an empty message.
        /// </summary>
        private sealed class Operations : IPhotonDataChannelOperations
        {
            public readonly ConcurrentBag<SetStorageOAuthCredentialsRequest> OAuth = new ConcurrentBag<SetStorageOAuthCredentialsRequest>();
            public readonly ConcurrentBag<SetS3DriveInformationRequest> S3 = new ConcurrentBag<SetS3DriveInformationRequest>();

            public Task<LaunchAppMessage> LaunchApp(LaunchAppRequest request) => Task.FromResult(new LaunchAppMessage());

            public Task<SetStorageOAuthCredentialsMessage> SetStorageOAuthCredentials(SetStorageOAuthCredentialsRequest request)
            {
                OAuth.Add(request);
                return Task.FromResult(new SetStorageOAuthCredentialsMessage());
            }

            public Task<SetS3DriveInformationMessage> SetS3DriveInformation(SetS3DriveInformationRequest request)
            {
                S3.Add(request);
                return Task.FromResult(new SetS3DriveInformationMessage());
            }

            public Task<SetRegionalSettingsMessage> SetRegionalSettings(SetRegionalSettingsRequest request) => Task.FromResult(new SetRegionalSettingsMessage());

            public Task<GetSupportedRegionalSettingsMessage> GetSupportedRegionalSettings(GetSupportedRegionalSettingsRequest request) => Task.FromResult(new GetSupportedRegionalSettingsMessage());
        }

        [Fact]
        public async Task StorageFromTheStartStreamingRequestIsMountedWithKnownTypesOnly()
        {
            var operations = new Operations();
            // The third OAuth entry uses a type string outside OAuth2StorageTypes and is expected
            // to produce no call.
            var request = new StartStreamingRequest
            {
                OAuth2StorageAccessInformation = new List<OAuth2StorageAccess>
                {
                    new OAuth2StorageAccess { Type = OAuth2StorageTypes.GoogleDrive, AccessToken = "g", ExpirationTimestampInMillis = 1700000000000 },
                    new OAuth2StorageAccess { Type = OAuth2StorageTypes.OneDrive, AccessToken = "o", ExpirationTimestampInMillis = 1700000000000 },
                    new OAuth2StorageAccess { Type = "DROPBOX", AccessToken = "d", ExpirationTimestampInMillis = 1700000000000 }
                },
                S3StorageAccessInformation = new S3StorageAccessInformation
                {
                    Bucket = "home", Prefix = "user/", Expiration = 1700000000,
                    Credentials = new AwsCredentials { AccessKey = "AK", SecretKey = "SK", SessionToken = "ST" }
                }
            };

            await PhotonDataChannelExtension.MountStorageUsingStartStreamingRequestAsync(operations, request);

            // Sorting the recorded types takes the bag's arbitrary order out of the comparison;
            // the third, unknown entry must not appear.
            Assert.Equal(new[] { StorageType.GOOGLE_DRIVE, StorageType.ONEDRIVE }, operations.OAuth.Select(r => r.Type).OrderBy(t => t));
            // Each expiration goes in as 1700000000000 milliseconds and must arrive as 1700000000,
            // that is divided by 1000.
            Assert.All(operations.OAuth, r => Assert.Equal(1700000000, r.ExpirationTimestamp));
            // Single fails unless exactly one S3 request was made; its AccessKeyId must come from
            // Credentials.AccessKey.
            Assert.Equal("AK", Assert.Single(operations.S3).AccessKeyId);
        }
    }
}
