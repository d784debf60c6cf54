// Stand-in for the sign-in service's SDK client (AWSSDK.CognitoIdentityProvider is not served): no service stands behind it.
using System;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    public interface IAmazonCognitoIdentityProvider : IDisposable
    {
    }

    public class AmazonCognitoIdentityProviderClient : IAmazonCognitoIdentityProvider
    {
        public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public void Dispose()
        {
        }
    }
}
