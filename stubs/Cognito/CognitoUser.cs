// Stand-in for the sign-in service's authentication extension (Amazon.Extensions.CognitoAuthentication is not served): refresh-token sign-in.
using System;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication
{
    public class CognitoUserPool
    {
        /// <summary>
        /// The arguments are discarded.
        /// </summary>
        public CognitoUserPool(string poolID, string clientID, IAmazonCognitoIdentityProvider provider)
        {
        }
    }

    public class CognitoUserSession
    {
        /// <summary>
        /// Stores none of its arguments, unlike the library's session, which keeps the tokens and
        /// times.
        /// </summary>
        public CognitoUserSession(string idToken, string accessToken, string refreshToken, System.DateTime issuedTime, System.DateTime expirationTime)
        {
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
        public CognitoUser(string userID, string clientID, CognitoUserPool pool, IAmazonCognitoIdentityProvider provider)
        {
        }

        public CognitoUserSession SessionTokens { get; set; }

        // No sign-in service stands behind this stand-in: every refresh-token sign-in is refused.
        public Task<AuthFlowResponse> StartWithRefreshTokenAuthAsync(InitiateRefreshTokenAuthRequest refreshTokenRequest)
        {
            return Task.FromException<AuthFlowResponse>(new NotSupportedException($"The sign-in service is not available to this stand-in ({refreshTokenRequest.AuthFlowType?.Value})."));
        }
    }
}
