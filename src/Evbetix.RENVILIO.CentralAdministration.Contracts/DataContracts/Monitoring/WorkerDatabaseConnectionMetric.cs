/*
 * Describes one database connection of a worker under the evbetix_wsm_worker_dbconnections prefix.
 * The numeric State is its only gauge, and the worker, database and state name are labels.
 * WorkerMetric holds these in an array.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm_worker_dbconnections")]
    public class WorkerDatabaseConnectionMetric
    {
        /// <summary>
        /// Has a public setter, unlike the other properties, so code outside this assembly can
        /// assign the worker name.
        /// </summary>
        [Label("worker")]
        public string Worker { get; set; }

        [Label("state_name")]
        public string StateName { get; internal set; }

        [Metric("state", MetricKind.Gauge, "State of the database connection")]
        public int State { get; internal set; }

        [Label("database")]
        public string Name { get; internal set; }
    }
}
