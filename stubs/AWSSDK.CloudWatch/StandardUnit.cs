// Stand-in for the CloudWatch SDK's StandardUnit (AWSSDK.CloudWatch is not served): the units the callers emit.
using Amazon.Runtime;

namespace Amazon.CloudWatch
{
    public class StandardUnit : ConstantClass
    {
        public static readonly StandardUnit Count = new StandardUnit("Count");

        public static readonly StandardUnit Milliseconds = new StandardUnit("Milliseconds");

        public StandardUnit(string value)
            : base(value)
        {
        }
    }
}
