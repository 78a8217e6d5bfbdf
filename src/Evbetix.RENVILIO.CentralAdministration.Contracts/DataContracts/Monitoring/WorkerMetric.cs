/*
 * Describes one worker under the evbetix_wsm_worker prefix. Running and State are gauges, while
 * name, computer, state name, dates and the trusted, local and default flags are labels. It also
 * holds arrays of per-app status and per-connection metrics. Those arrays carry no attribute and
 * are described by their element types, each with its own prefix.
 */
using System;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm_worker")]
    public class WorkerMetric
    {
        /// <summary>
        /// A bool metric named operative, kept apart from the numeric State gauge.
        /// </summary>
        [Metric("operative", MetricKind.Gauge, "Whether the worker is operative")]
        public bool Running { get; internal set; }

        /// <summary>
        /// Its elements use the same worker label name as this class, so series under the three
        /// prefixes share that label.
        /// </summary>
        public WorkerAppStatusMetric[] WorkerAppStatus { get; set; }

        public WorkerDatabaseConnectionMetric[] WorkerDatabaseConnections { get; set; }

        [Metric("state", MetricKind.Gauge, "State of the worker")]
        public int State { get; internal set; }

        [Label("state_name")]
        public string StateName { get; internal set; }

        [Label("worker")]
        public string Name { get; internal set; }

        [Label("instance")]
        public string ComputerName { get; internal set; }

        [Label("token_expiration_date")]
        public DateTime? TokenExpirationDate { get; internal set; }

        [Label("last_updated_date")]
        public DateTime? LastUpdatedDate { get; internal set; }

        [Label("is_trusted")]
        public bool Trusted { get; internal set; }

        [Label("is_local")]
        public bool IsLocal { get; internal set; }

        [Label("is_default")]
        public bool IsDefault { get; internal set; }
    }
}
