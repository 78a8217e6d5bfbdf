/*
 * Describes one GDIE under the evbetix_wsm_gdies prefix. The last result number is its only
 * metric, and its name, last run time and last result name are labels.
 */
using System;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm_gdies")]
    public class GDIEMetric
    {
        [Label("name")]
        public string Name { get; internal set; }

        [Label("last_run")]
        public DateTime? LastRun { get; internal set; }

        /// <summary>
        /// Nullable, as is LastRun, so an entry that has neither can leave both without a value.
        /// </summary>
        [Metric("last_result", MetricKind.Gauge, "The last result of this GDIE")]
        public int? LastResult { get; internal set; }

        [Label("last_result_name")]
        public string LastResultName { get; internal set; }
    }
}
