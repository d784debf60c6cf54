/*
 * Abstracts the Cognito token refresh: given user-pool details and a region endpoint, it returns
 * the authentication flow response asynchronously.
 */
using Amazon;
using Amazon.Extensions.CognitoAuthentication;
using AppStream.Model;
using System.Threading.Tasks;

namespace ViewerApp.Utils
{
    internal interface ICognitoClient
    {
        Task<AuthFlowResponse> RefreshTokenAsync(UserPoolInfo userPoolInfo, RegionEndpoint regionEndpoint);
    }
}
