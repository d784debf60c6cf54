// Stand-in for the CloudWatch SDK's Dimension (AWSSDK.CloudWatch is not served): a metric dimension's name and value.
namespace Amazon.CloudWatch.Model
{
    public class Dimension
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
