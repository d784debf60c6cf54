/*
 * Response body of the feedback URL route, holding a single URL string.
 */
namespace AppStream.Api.Model
{
    public class GetFeedBackUrlResponseModel
    {
        public string FeedBackUrl { get; set; }
    }
}
