using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
	/// <summary>
	/// Metrics of this class share one prefix; the attribute carries it so the metric names need
	/// not repeat it.
	/// </summary>
	[MetricPrefix("evbetix_wsm")]
	public class CommonMetric
	{
		[Metric("emails_pending", MetricKind.Gauge, "Amount of pending emails.")]
		public int PendingEmails { get; internal set; }

		[Metric("emails_sent", MetricKind.Counter, "Amount of sent emails.")]
		public int SentEmails { get; internal set; }

		[Metric("emails_failed", MetricKind.Counter, "Amount of failed emails.")]
		public int FailedEmails { get; internal set; }

		/// <summary>
		/// Setters are internal, so outside the assembly a metric starts at zero and only gets its
		/// figures from code in this assembly.
		/// </summary>
		public CommonMetric()
		{
		}
	}
}
