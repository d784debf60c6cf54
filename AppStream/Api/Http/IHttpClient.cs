/*
 * WebRequestHttpClient implements this and reports failures as HttpClientException.
 */
namespace AppStream.Api.Http
{
    public interface IHttpClient
    {
        HttpClientResponse Send(HttpClientRequest request);
    }
}
