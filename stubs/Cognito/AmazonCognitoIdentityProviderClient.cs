// Stand-in for the sign-in service's SDK client (AWSSDK.CognitoIdentityProvider is not served): an unsigned InitiateAuth call.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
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
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly Uri _serviceUrl;

        public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, RegionEndpoint region)
        {
            _serviceUrl = new Uri($"https://cognito-idp.{region.SystemName}.amazonaws.com/");
        }

        public async Task<AuthenticationResultType> InitiateAuthAsync(AuthFlowType authFlow, string clientId, IDictionary<string, string> authParameters)
        {
            var body = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                { "AuthFlow", authFlow.Value },
                { "ClientId", clientId },
                { "AuthParameters", authParameters }
            });
            using (var request = new HttpRequestMessage(HttpMethod.Post, _serviceUrl))
            {
                request.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService.InitiateAuth");
                request.Content = new StringContent(body, Encoding.UTF8);
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-amz-json-1.1");
                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"InitiateAuth failed with {(int)response.StatusCode}: {text}");
                    }
                    using (var json = JsonDocument.Parse(text))
                    {
                        var result = json.RootElement.GetProperty("AuthenticationResult");
                        return new AuthenticationResultType
                        {
                            IdToken = result.TryGetProperty("IdToken", out var idToken) ? idToken.GetString() : null
                        };
                    }
                }
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
