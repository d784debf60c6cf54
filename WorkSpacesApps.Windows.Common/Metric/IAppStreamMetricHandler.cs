namespace WorkSpacesApps.Windows.Common.Metric
{
    using System.Collections.Generic;
    using Amazon.CloudWatch.Model;

    /// <summary>
    /// Handler for emitting client metrics.
    /// </summary>
    public interface IAppStreamMetricHandler
    {
        /// <summary>
        /// Sends the metric.
        /// </summary>
        /// <param name="metricName">Name of the metric.</param>
        /// <param name="metricValue">Metric value.</param>
        /// <param name="dimensions">CloudWatch dimensions.</param>
        void EmitCount(string metricName, double metricValue, List<Dimension> dimensions = null);
    }
}
