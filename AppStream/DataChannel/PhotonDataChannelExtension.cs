/*
 * Extension methods that run post-connection steps over a Photon data channel using the session's
 * StartStreamingRequest: mounting OAuth and S3 storage, launching the requested application, and
 * negotiating regional settings. Each public async void entry point awaits an internal Task
 * version that takes IPhotonDataChannelOperations and an explicit request. The regional-settings
 * entry point passes null and lets the internal method fall back to the shared request. The catch
 * blocks log and swallow failures from the channel calls. Regional settings flow in two stages.
 * First, the supported settings are fetched and cached on AppStreamClientMetadataFactory. Then the
 * persisted choices are sent without awaiting, and the request is updated with the effective
 * values the instance returns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppStream.Model;
using AppStream.Utils;
using log4net;
using Photon.DataChannel.Messages;
using RegionalSettings = Photon.DataChannel.Messages.RegionalSettings;

namespace AppStream.DataChannel
{
    public static class PhotonDataChannelExtension
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PhotonDataChannelExtension));

        // Maps from String to StorageType enum from PhotonDataChannel
        private static readonly Dictionary<string, StorageType> StorageTypesMapping =
            new Dictionary<string, StorageType>
            {
                { "GOOGLE_DRIVE", StorageType.GOOGLE_DRIVE },
                { "ONE_DRIVE", StorageType.ONEDRIVE }
            };

        /// <summary>
        /// Raised from each outcome of ConfigureRegionalSettingsAsync: null response, failed
        /// response, success, and caught exception. IsRegionalSettingsEnabled is set to true only
        /// on the success path.
        /// </summary>
        public static event EventHandler<RegionalSettingsEventArgs> RegionalSettingsReceived;
        
        /// <summary>
        /// Fire-and-forget wrapper that reads the shared StartStreamingRequest from the factory at
        /// call time.
        /// </summary>
        public static async void MountStorageUsingStartStreamingRequest(this PhotonDataChannel photonDataChannel)
        {
            await MountStorageUsingStartStreamingRequestAsync(photonDataChannel,
                AppStreamClientMetadataFactory.StartStreamingRequest);
        }

        /// <summary>
        /// Builds one task per OAuth entry plus one for S3, then waits for all of them, so the
        /// mounts run concurrently. If neither source is present, the list is empty and
        /// Task.WhenAll completes at once.
        /// </summary>
        internal static async Task MountStorageUsingStartStreamingRequestAsync(
            IPhotonDataChannelOperations photonDataChannel, StartStreamingRequest startStreamingRequest)
        {
            Log.Info("Mount storage using start streaming request");

            var mountStorageTasks = new List<Task>();
            // The lifted comparison `?.Count > 0` is false when the list is null, so a null list
            // and an empty list both take the skip branch.
            if (startStreamingRequest.OAuth2StorageAccessInformation?.Count > 0)
            {
                Log.Info($"Mounting {startStreamingRequest.OAuth2StorageAccessInformation.Count} OAuth storage");
                // If there are OAuth2 Access Information in the request, mount all of the storage here
                startStreamingRequest.OAuth2StorageAccessInformation.ForEach(oAuth2StorageAccess =>
                {
                    mountStorageTasks.Add(GetOAuthStorageMountTaskAsync(
                        photonDataChannel,
                        oAuth2StorageAccess));
                });
            }
            else
            {
                Log.Info("Skipping OAuth storage mount since OAuth2AccessInformation is null");
            }

            if (startStreamingRequest.S3StorageAccessInformation != null)
            {
                mountStorageTasks.Add(GetHomeFolderMountTaskAsync(photonDataChannel,
                    startStreamingRequest.S3StorageAccessInformation));
            }
            else
            {
                Log.Info("Skipping S3 storage mount since S3StorageAccessInformation is null");
            }

            try
            {
                // Each mount task catches and logs its own errors, so this catch only sees
                // failures that escape those tasks.
                await Task.WhenAll(mountStorageTasks.ToArray());
            }
            catch (Exception e)
            {
                Log.Error("An error occurred while mounting storage", e);
            }
        }
        
        public static async void LaunchApplicationUsingStartStreamingRequest(this PhotonDataChannel photonDataChannel)
        {
            await LaunchApplicationUsingStartStreamingRequestAsync(photonDataChannel,
                AppStreamClientMetadataFactory.StartStreamingRequest);
        }

        /// <summary>
        /// Launches only when ApplicationId is set and clears it after LaunchApp completes, so a
        /// repeated call does not launch again. If LaunchApp throws, the clearing line is skipped
        /// and the id stays set.
        /// </summary>
        internal static async Task LaunchApplicationUsingStartStreamingRequestAsync(
            IPhotonDataChannelOperations photonDataChannel, StartStreamingRequest startStreamingReq)
        {
            try
            {
                if (startStreamingReq.ApplicationId != null)
                {
                    Log.Info("ApplicationId to launch " + startStreamingReq.ApplicationId);
                    // SessionContext is passed through unchanged as the launch parameters.
                    var launchAppRequest = new LaunchAppRequest
                    {
                        AppId = startStreamingReq.ApplicationId,
                        LaunchParams = startStreamingReq.SessionContext
                    };
                    await photonDataChannel.LaunchApp(launchAppRequest);
                    startStreamingReq.ApplicationId = null;
                }
            }
            catch (Exception e)
            {
                Log.Error("An error occurred while Launching Application", e);
            }
        }

        public static async void ConfigureRegionalSettings(this PhotonDataChannel photonDataChannel)
        {
            // Passing null makes the internal method fall back to the factory's
            // StartStreamingRequest when it sends persisted settings.
            await ConfigureRegionalSettingsAsync(photonDataChannel, null);
        }

        internal static async Task ConfigureRegionalSettingsAsync(IPhotonDataChannelOperations photonDataChannel,
            StartStreamingRequest startStreamingRequest)
        {
            Log.Info("Getting available regional settings from instance through PhotonDataChannel");
            
            var args = new RegionalSettingsEventArgs();
            try
            {
                var regionalSettingsResponse =
                    await photonDataChannel.GetSupportedRegionalSettings(new GetSupportedRegionalSettingsRequest());

                // A null response and a failed response are handled the same way: listeners are
                // told the settings are disabled and the cached message is cleared.
                if (regionalSettingsResponse is null)
                {
                    args.IsRegionalSettingsEnabled = false;
                    RegionalSettingsReceived?.Invoke(photonDataChannel, args);
                    
                    AppStreamClientMetadataFactory.GetSupportedRegionalSettingsMessage = null;
                    Log.Error(
                        "Response is null while getting regional settings from instance through PhotonDataChannel");
                    return;
                }

                if (!regionalSettingsResponse.Success)
                {
                    args.IsRegionalSettingsEnabled = false;
                    RegionalSettingsReceived?.Invoke(photonDataChannel, args);
                    
                    AppStreamClientMetadataFactory.GetSupportedRegionalSettingsMessage = null;
                    Log.Error(
                        "Response failed while getting regional settings from instance through PhotonDataChannel"
                        + regionalSettingsResponse.ErrorMessage);
                    return;
                }

                // Regional settings are enabled and regional settings are returned from the instance.
                args.IsRegionalSettingsEnabled = true;
                args.RegionalSettings = regionalSettingsResponse;

                Log.Info("Getting regional settings from instance successful");
                // Caching the successful response on the factory makes the supported settings
                // available outside this call.
                AppStreamClientMetadataFactory.GetSupportedRegionalSettingsMessage = regionalSettingsResponse;
                
                // Send regional settings as a post handshake step and no need to wait for response.
                _ = SetPersistedRegionalSettingsOnInstanceAsync(photonDataChannel, startStreamingRequest ?? AppStreamClientMetadataFactory.StartStreamingRequest);

                // The set request has only been started at this point, so listeners may run before
                // the instance applies the persisted settings.
                RegionalSettingsReceived?.Invoke(photonDataChannel, args);
            }
            catch (Exception e)
            {
                Log.Error(
                    "An error occurred while getting regional settings from instance through PhotonDataChannel", e);
                // The args may still hold whatever was assigned before the exception was thrown.
                RegionalSettingsReceived?.Invoke(photonDataChannel, args);
            }
        }

        /// <summary>
        /// Sends the persisted settings, then on success overwrites the request's RegionalSettings
        /// with the effective values from the response. On failure the persisted list is left as it
        /// was.
        /// </summary>
        internal static async Task SetPersistedRegionalSettingsOnInstanceAsync(
            IPhotonDataChannelOperations photonDataChannel, StartStreamingRequest startStreamingRequest)
        {
            Log.Info("Setting persisted regional settings on instance");
            
            try
            {
                var persistedRegionalSettings = startStreamingRequest.RegionalSettings;

                RegionalSettings regionalSettingsPayload = new RegionalSettings();
                // Entries are copied only when the list has exactly three items. Otherwise an
                // empty payload is sent. For example, a list holding only TIME_ZONE and LOCALE
                // copies nothing. Duplicate names within three entries overwrite earlier values.
                if (persistedRegionalSettings != null && persistedRegionalSettings.Count == 3)
                {
                    foreach (var entry in persistedRegionalSettings)
                    {
                        switch (entry.regionalSettingName)
                        {
                            case "TIME_ZONE":
                                regionalSettingsPayload.Timezone = entry.regionalSettingValue;
                                break;
                            case "LOCALE":
                                regionalSettingsPayload.Locale = entry.regionalSettingValue;
                                break;
                            // The persisted name LANGUAGE maps to the payload's InputMethod, and
                            // the reverse mapping below uses the same pairing.
                            case "LANGUAGE":
                                regionalSettingsPayload.InputMethod = entry.regionalSettingValue;
                                break;
                            default:
                                Log.Warn("Received unexpected regional setting key:" + entry.regionalSettingName);
                                break;
                        }
                    }
                }
                
                var setRegionalSettingsRequest = new SetRegionalSettingsRequest(regionalSettingsPayload);
                var setRegionalSettingsResponse = await photonDataChannel.SetRegionalSettings(setRegionalSettingsRequest);
                
                if (!setRegionalSettingsResponse.Success)
                {
                    Log.Error("Response is not success while sending SetRegionalSettingsRequest to instance"
                              + setRegionalSettingsResponse.ErrorMessage);
                    return;
                }

                // Update the start streaming request in post the updates from the instance
                // since whatever client request will be not be applied as a whole, instead will be the intersection of supported features. 
                try
                {
                    // The mapped list always has exactly three entries, so on the next call it
                    // passes the count check that guards the switch above.
                    startStreamingRequest.RegionalSettings =
                        MapEffectiveRegionalSettingsToPersistedRegionalSettings(setRegionalSettingsResponse
                            .EffectiveRegionalSettings);
                }
                catch (Exception e)
                {
                    // A mapping failure is logged separately, so the instance's successful
                    // response is not reported as a send failure.
                    Log.Error("Failed to map effective regional settings to persisted regional settings format", e);
                }
            }

            catch (Exception e)
            {
                Log.Error(
                    "Receiving exception while setting persisted regional settings on instance through PhotonDataChannel",
                    e);
            }
        }

        /// <summary>
        /// The inverse of the switch above, producing entries in the order TIME_ZONE, LOCALE,
        /// LANGUAGE.
        /// </summary>
        private static List<RegionalSetting> MapEffectiveRegionalSettingsToPersistedRegionalSettings(
            RegionalSettings regionalSettings)
        {
            return new List<RegionalSetting>
            {
                new RegionalSetting
                {
                    regionalSettingName = "TIME_ZONE",
                    regionalSettingValue = regionalSettings.Timezone
                },
                new RegionalSetting
                {
                    regionalSettingName = "LOCALE",
                    regionalSettingValue = regionalSettings.Locale
                },
                new RegionalSetting
                {
                    regionalSettingName = "LANGUAGE",
                    regionalSettingValue = regionalSettings.InputMethod
                }
            };
        }
        
        private static Task GetHomeFolderMountTaskAsync(IPhotonDataChannelOperations photonDataChannel,
            S3StorageAccessInformation s3StorageInfo)
        {
            // Task.Run moves the request onto the thread pool, and the inner catch logs any error
            // so the returned task does not fault from it.
            return Task.Run(async () =>
            {
                try{
                    Log.Info("Mounting S3 Home Folders");
                    var request = new SetS3DriveInformationRequest
                    {
                        Bucket = s3StorageInfo.Bucket,
                        Prefix = s3StorageInfo.Prefix,
                        AccessKeyId = s3StorageInfo.Credentials.AccessKey,
                        SecretAccessKey = s3StorageInfo.Credentials.SecretKey,
                        SessionToken = s3StorageInfo.Credentials.SessionToken,
                        ExpirationTimestamp = s3StorageInfo.Expiration
                    };
                    await photonDataChannel.SetS3DriveInformation(request);
                }
                catch (Exception e)
                {
                    Log.Error("An error occurred while mounting S3 storage", e);
                }
            });
        }

        private static Task GetOAuthStorageMountTaskAsync(IPhotonDataChannelOperations photonDataChannel,
            OAuth2StorageAccess oAuth2StorageAccess)
        {
            return Task.Run(async () =>
            {
                try
                {
                    Log.Info("Mount " + oAuth2StorageAccess.Type);
                    // The lookup uses the dictionary's default case-sensitive comparison, so only
                    // the exact keys GOOGLE_DRIVE and ONE_DRIVE match. A null Type throws inside
                    // TryGetValue, and that exception is logged by the catch below.
                    if (!StorageTypesMapping.TryGetValue(oAuth2StorageAccess.Type, out var res))
                    {
                        // Always add white-listed storage types, otherwise language server will fail the whole request.
                        Log.Error(
                            $"Skip mounting {oAuth2StorageAccess.Type} since invalid storage type {oAuth2StorageAccess.Type}.");
                        return;
                    }

                    // Milliseconds are converted to whole seconds with the remainder dropped. For
                    // example, 90500 ms becomes 90 s.
                    var request = new SetStorageOAuthCredentialsRequest
                    {
                        AccessToken = oAuth2StorageAccess.AccessToken,
                        ExpirationTimestamp = DateTimeOffset
                            .FromUnixTimeMilliseconds(oAuth2StorageAccess.ExpirationTimestampInMillis)
                            .ToUnixTimeSeconds(),
                        Type = res
                    };

                    await photonDataChannel.SetStorageOAuthCredentials(request);
                }
                catch (Exception e)
                {
                    // The whole request will be rejected if we failed to mount one drive and no other drives will be
                    // mounted. Therefore we have to catch exceptions here.
                    Log.Error("An error occurred while mounting storage " + oAuth2StorageAccess.Type, e);
                }
            });
        }
    }

    /// <summary>
    /// Inside the AppStream.DataChannel namespace, the simple name TimeoutException refers to this
    /// type rather than System.TimeoutException.
    /// </summary>
    public class TimeoutException : Exception
    {
        public TimeoutException()
        {
        }

        public TimeoutException(string message) : base(message)
        {
        }

        public TimeoutException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
