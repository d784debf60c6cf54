/*
 * Declares two client contracts: the portal client has one synchronous method per portal
 * operation, each returning a deserialized model, and the insights client fetches presigned upload
 * parameters.
 */
using System;
using System.Collections.Generic;
using AppStream.Api.Model;
using AppStream.Api.Model.RegionalSettings;
using AppStream.Api.Model.Storage;
using WorkSpacesApps.Windows.Common.Model;

namespace AppStream.Api
{
    public interface IPhotonPortalApiClient
    {
        List<CatalogModel> GetCatalog();

        EndSessionModel EndSession();

        GetFeedBackUrlResponseModel GetFeedBackUrl();

        GetStorageConnectorsResponse GetStorageConnectors();

        RegionalSettingsResponse SetPersistedRegionalSettings(RegionalSettingsRequest regionalSettingsRequest);

        Stack GetStack();
    }

    public interface IClientInsightsApiClient
    {
        /// <summary>
        /// requestType defaults to Root and fileExtensionName to an empty string, so callers can
        /// omit both.
        /// </summary>
        S3PresignedPostResponse GetClientUploadParams(string clientId, UploadType uploadType, DateTime lastWriteTimeUtc, string processId, RequestType requestType = RequestType.Root, string fileExtensionName = "");
    }
}
