/*
 * Records for each metric type whether collection succeeded and how long it took. Both are gauges
 * under the evbetix_wsm prefix, with the type as a label.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm")]
    public class MetricCollectionResult
    {
        [Label("metric_type")]
        public string MetricType { get; set; }

        /// <summary>
        /// Kept as an int rather than a bool, holding 1 or 0 as its help text states.
        /// </summary>
        [Metric("metric_collection_success", MetricKind.Gauge, "1 if this metric type was collected successfully, 0 otherwise.")]
        public int Success { get; set; }

        [Metric("metric_collection_duration_ms", MetricKind.Gauge, "Time in milliseconds it took to collect this metric type.")]
        public double DurationMs { get; set; }
    }
}
