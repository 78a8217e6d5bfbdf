/*
 * Describes the status of one application on a worker under the evbetix_wsm_worker_apps prefix.
 * Status is the only metric, a gauge, and the status text, update time, app, worker and status
 * name are labels. WorkerMetric holds these in its WorkerAppStatus array.
 */
using System;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm_worker_apps")]
    public class WorkerAppStatusMetric
    {
        [Metric("status", MetricKind.Gauge, "Status of the worker application")]
        public int Status { get; set; }

        [Label("status_message")]
        public string StatusMessage { get; set; }

        [Label("last_updated")]
        public DateTime? LastUpdated { get; set; }

        [Label("app")]
        public string Name { get; set; }

        [Label("worker")]
        public string Worker { get; set; }

        /// <summary>
        /// The only setter in this class that is internal.
        /// </summary>
        [Label("status_name")]
        public string StatusName { get; internal set; }
    }
}
