// Stand-in for the sign-in service SDK's AuthenticationResultType: the token the callers read.
namespace Amazon.CognitoIdentityProvider.Model
{
    /// <summary>
    /// This stub carries only IdToken; the SDK type also carries access and refresh tokens.
    /// </summary>
    public class AuthenticationResultType
    {
        public string IdToken { get; set; }
    }
}
