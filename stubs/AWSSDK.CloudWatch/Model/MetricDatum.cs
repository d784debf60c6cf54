// Stand-in for the CloudWatch SDK's MetricDatum (AWSSDK.CloudWatch is not served): the fields the callers log as JSON.
using System;
using System.Collections.Generic;

namespace Amazon.CloudWatch.Model
{
    public class MetricDatum
    {
        public string MetricName { get; set; }

        public StandardUnit Unit { get; set; }

        public double Value { get; set; }

        public DateTime Timestamp { get; set; }

        public List<Dimension> Dimensions { get; set; }

        public int StorageResolution { get; set; }
    }
}
