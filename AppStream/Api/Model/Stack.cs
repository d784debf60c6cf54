namespace AppStream.Api.Model
{
    /// <summary>
    /// Model for stack object which contains stack as arn and also contains url of the customer to be redirected
    /// </summary>
    public class Stack
    {
        /// <summary>
        /// Stack arn
        /// </summary>
        public string arn { get; set; }

        /// <summary>
        /// Url to be redirected
        /// </summary>
        public string redirectUrl { get; set; }
    }
}
