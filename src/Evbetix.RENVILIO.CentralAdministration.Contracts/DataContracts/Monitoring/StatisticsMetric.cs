/*
 * Collects instance-wide figures under the evbetix_wsm prefix, with no labels. Pending emails,
 * attachment count and storage size, and current sessions are gauges, while sent and failed emails
 * are counters.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm")]
    public class StatisticsMetric
    {
        [Metric("emails_pending", MetricKind.Gauge, "Amount of pending emails.")]
        public int PendingEmails { get; internal set; }

        [Metric("emails_sent", MetricKind.Counter, "Amount of sent emails.")]
        public int SentEmails { get; internal set; }

        [Metric("emails_failed", MetricKind.Counter, "Amount of failed emails.")]
        public int FailedEmails { get; internal set; }

        [Metric("attachments_count", MetricKind.Gauge, "Amount of uploaded attachments.")]
        public int Attachments { get; internal set; }

        /// <summary>
        /// A long, so storage sizes past int's 2147483647-byte limit (about 2 GiB) still fit.
        /// </summary>
        [Metric("attachments_storage_bytes", MetricKind.Gauge, "Size of uploaded attachments.")]
        public long AttachmentsSize { get; internal set; }

        /// <summary>
        /// Nullable, unlike the other figures here, so it may be left without a value.
        /// </summary>
        [Metric("current_sessions", MetricKind.Gauge, "Number of current sessions.")]
        public int? CurrentSessions { get; internal set; }
    }
}
