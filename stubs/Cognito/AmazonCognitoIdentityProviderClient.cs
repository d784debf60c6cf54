// Stand-in for the sign-in service's SDK client (AWSSDK.CognitoIdentityProvider is not served): no service stands behind it, so every sign-in is refused.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    public interface IAmazonCognitoIdentityProvider : IDisposable
    {
        Task<AuthenticationResultType> InitiateAuthAsync(AuthFlowType authFlow, string clientId, IDictionary<string, string> authParameters);
    }

    public class AmazonCognitoIdentityProviderClient : IAmazonCognitoIdentityProvider
    {
        private readonly RegionEndpoint _region;

        public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, RegionEndpoint region)
        {
            _region = region;
        }

        public Task<AuthenticationResultType> InitiateAuthAsync(AuthFlowType authFlow, string clientId, IDictionary<string, string> authParameters)
        {
            return Task.FromException<AuthenticationResultType>(new NotSupportedException($"The sign-in service of {_region?.SystemName} is not available to this stand-in ({authFlow.Value})."));
        }

        public void Dispose()
        {
        }
    }
}
