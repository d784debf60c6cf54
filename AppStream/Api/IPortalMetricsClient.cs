/*
 * Contract for sending timing and count metrics in batches; IsDisabled lets callers check whether
 * sending is turned off.
 */
using System.Collections.Generic;

namespace AppStream.Api
{
    internal interface IPortalMetricsClient
    {
        bool IsDisabled { get; }

        void SendTimeMetrics(List<PortalMetricContext> contexts);

        void SendCountMetrics(List<PortalCountEvent> events);
    }
}
