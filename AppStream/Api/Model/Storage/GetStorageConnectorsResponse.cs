/*
 * Response of GetStorageConnectors, listing each connector with its domains and status.
 */
using System.Collections.Generic;

namespace AppStream.Api.Model.Storage
{
    public class GetStorageConnectorsResponse
    {
        public List<StorageConnector> StorageConnectors { get; set; }
    }
}
