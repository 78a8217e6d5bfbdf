/*
 * Reports the item count for one configuration type as a gauge under the evbetix_wsm_type prefix,
 * labelled by display name and name; setters are internal.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm_type")]
    public class ConfigurationItemMetric
    {
        [Label("display_name")]
        public string DisplayName { get; internal set; }

        [Label("name")]
        public string Name { get; internal set; }

        [Metric("count", MetricKind.Gauge, "CI Count")]
        public int Count { get; internal set; }
    }
}
