/*
 * Describes one workflow definition under the evbetix_wsm_wfd prefix, with its name and last and
 * last successful execution times as labels. The two check flags are bool gauges. The instance
 * counts are gauges, except Suspended and Aborted, which are counters. The timing figures are
 * nullable gauges in whole seconds.
 */
using System;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm_wfd")]
    public class WorkflowMetric
    {
        [Label("workflow")]
        public string Name { get; internal set; }

        [Metric("enable_interval_check", MetricKind.Gauge, "Whether interval check is enabled (1/0).")]
        public bool EnableIntervalCheck { get; internal set; }

        /// <summary>
        /// The property name is EnabledFailedCheck while its metric name is enable_failed_check, so
        /// code sets it by the property name.
        /// </summary>
        [Metric("enable_failed_check", MetricKind.Gauge, "Whether failed check is enabled (1/0).")]
        public bool EnabledFailedCheck { get; internal set; }

        [Metric("running", MetricKind.Gauge, "Running workflow instances.")]
        public int Running { get; internal set; }

        [Metric("finished", MetricKind.Gauge, "Finished workflow instances.")]
        public int Finished { get; internal set; }

        /// <summary>
        /// Whole seconds as an int. It is nullable, as is the average below, so a workflow without
        /// a finished execution can leave both without a value.
        /// </summary>
        [Metric("last_execution_time_seconds", MetricKind.Gauge, "Duration in seconds of the most recent finished execution.")]
        public int? LastExecutionTimeSeconds { get; internal set; }

        [Metric("average_execution_time_seconds", MetricKind.Gauge, "Average execution time in seconds.")]
        public int? AverageExecutionTimeSeconds { get; internal set; }

        [Label("last_execution")]
        public DateTime? LastExecution { get; internal set; }

        [Label("last_successful_execution")]
        public DateTime? LastSuccesfulExecution { get; internal set; }

        /// <summary>
        /// A counter, unlike Running, Finished and Queued, so it reads as a growing total rather
        /// than a current level.
        /// </summary>
        [Metric("suspended", MetricKind.Counter, "Suspended workflow instances.")]
        public int Suspended { get; internal set; }

        [Metric("aborted", MetricKind.Counter, "Aborted workflow instances.")]
        public int Aborted { get; internal set; }

        [Metric("queued", MetricKind.Gauge, "Queued workflow instances.")]
        public int Queued { get; internal set; }
    }
}
