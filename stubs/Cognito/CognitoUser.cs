// Stand-in for the sign-in service's authentication extension (Amazon.Extensions.CognitoAuthentication is not served): refresh-token sign-in.
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication
{
    public class CognitoUserPool
    {
        public CognitoUserPool(string poolID, string clientID, IAmazonCognitoIdentityProvider provider)
        {
        }
    }

    public class CognitoUserSession
    {
        internal string RefreshToken { get; }

        public CognitoUserSession(string idToken, string accessToken, string refreshToken, System.DateTime issuedTime, System.DateTime expirationTime)
        {
            RefreshToken = refreshToken;
        }
    }

    public class InitiateRefreshTokenAuthRequest
    {
        public AuthFlowType AuthFlowType { get; set; }
    }

    public class AuthFlowResponse
    {
        public AuthenticationResultType AuthenticationResult { get; set; }
    }

    public class CognitoUser
    {
        private readonly string _clientId;
        private readonly IAmazonCognitoIdentityProvider _provider;

        public CognitoUser(string userID, string clientID, CognitoUserPool pool, IAmazonCognitoIdentityProvider provider)
        {
            _clientId = clientID;
            _provider = provider;
        }

        public CognitoUserSession SessionTokens { get; set; }

        public async Task<AuthFlowResponse> StartWithRefreshTokenAuthAsync(InitiateRefreshTokenAuthRequest refreshTokenRequest)
        {
            var result = await _provider.InitiateAuthAsync(refreshTokenRequest.AuthFlowType, _clientId,
                new Dictionary<string, string> { { "REFRESH_TOKEN", SessionTokens?.RefreshToken } }).ConfigureAwait(false);
            return new AuthFlowResponse { AuthenticationResult = result };
        }
    }
}
