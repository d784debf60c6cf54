/*
 * Shape the metric records that PortalMetricsClient posts; the lower-case property names become
 * the JSON keys as written. A time metric carries start, end, elapsed and idle values plus a
 * completion flag, a count event carries one occurrence time, and both carry class and instance
 * dimensions.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppStream.Api
{
    public class PortalMetricContext
    {
        public string eventName { get; set; }
        public long startAt { get; set; }
        public long endAt { get; set; }
        public long lapsed { get; set; }
        public long idle { get; set; }
        public bool completed { get; set; }
        public List<PortalMetricDimension> dimensions { get; set; }
    }

    public class PortalCountEvent
    {
        public string eventName { get; set; }
        public long occurredAt { get; set; }
        public List<PortalMetricDimension> dimensions { get; set; }
    }

    public class PortalMetricDimension
    {
        public string metricClass { get; set; }
        public string instance { get; set; }
    }
}
