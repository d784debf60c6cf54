// Stand-in for the sign-in service SDK's AuthFlowType: the flow the callers start.
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    /// <summary>
    /// Only REFRESH_TOKEN is defined in this stub; the SDK class also defines the other flows.
    /// </summary>
    public class AuthFlowType : ConstantClass
    {
        public static readonly AuthFlowType REFRESH_TOKEN = new AuthFlowType("REFRESH_TOKEN");

        public AuthFlowType(string value)
            : base(value)
        {
        }
    }
}
