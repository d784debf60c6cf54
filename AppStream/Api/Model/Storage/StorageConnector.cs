/*
 * Describes storage connectors: each has a type, a list of domains with OAuth initiate and
 * complete URLs, and an association status. All members are public fields rather than properties.
 */
using System.Collections.Generic;

namespace AppStream.Api.Model.Storage
{
    public class Domain
    {
        public string Name;
        public string OAuthInitiateUrl;
        public string OAuthCompleteUrl;
    }

    public class StorageConnector
    {
        public StorageConnectorType StorageConnectorType;
        public List<Domain> Domains;
        public AssociationStatus AssociationStatus;
    }

    public enum StorageConnectorType
    {
        HOMEFOLDERS,
        GOOGLE_DRIVE,
        ONE_DRIVE
    }

    public enum AssociationStatus
    {
        LINKED,
        NOT_LINKED,
        ASSOCIATED,
        READY_TO_BE_ASSOCIATED
    }
}
