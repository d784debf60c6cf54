using System.Threading.Tasks;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.Runtime;
using AppStream.Model;

namespace ViewerApp.Utils
{
    /// <summary>
    ///    CognitoClient
    /// </summary>
    internal sealed class CognitoClient : ICognitoClient
    {
        public async Task<AuthFlowResponse> RefreshTokenAsync(UserPoolInfo userPoolInfo, RegionEndpoint regionEndpoint)
        {
            // The refresh-token flow runs with anonymous credentials. The provider client is
            // disposed in the finally block whether the refresh succeeds or throws.
            AmazonCognitoIdentityProviderClient cognitoProvider = new AmazonCognitoIdentityProviderClient(new AnonymousAWSCredentials(), regionEndpoint);

            try
            {
                CognitoUserPool userPool = new CognitoUserPool(userPoolInfo.UserPoolId, userPoolInfo.ClientId, cognitoProvider);

                // Only the refresh token in this session matters here; the null tokens and the
                // 30-day expiry only satisfy the constructor.
                CognitoUser oldUser = new CognitoUser(userPoolInfo.Username, userPoolInfo.ClientId, userPool, cognitoProvider) {
                    //Session tokens are not used within AppStream therefore Id, Access, and Expiration time do not matter.
                    //The important part of this object is the refreshToken which is essential to refreshing the current users credentials
                    SessionTokens = new CognitoUserSession(null, null, userPoolInfo.RefreshToken, System.DateTime.Now, System.DateTime.Now.AddDays(30))
                };

                // ConfigureAwait(false) lets the continuation run without the caller's
                // synchronization context.
                return await oldUser.StartWithRefreshTokenAuthAsync(new InitiateRefreshTokenAuthRequest {
                    AuthFlowType = AuthFlowType.REFRESH_TOKEN
                }).ConfigureAwait(false);
            }
            finally
            {
                cognitoProvider?.Dispose();
            }
        }

    }
}
