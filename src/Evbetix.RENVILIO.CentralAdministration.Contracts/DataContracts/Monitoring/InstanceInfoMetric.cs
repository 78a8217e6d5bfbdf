/*
 * Carries instance-level metadata under the evbetix_wsm prefix. Install path and drive, URL,
 * environment type and any SSL error text are labels. The certificate expiry is a timestamp gauge
 * and Info is an info metric. All setters here are public.
 */
using System;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm")]
    public class InstanceInfoMetric
    {
        [Label("install_path")]
        public string InstallPath { get; set; }

        [Label("install_drive")]
        public string InstallDrive { get; set; }

        [Label("instance_url")]
        public string InstanceUrl { get; set; }

        [Label("environment_type")]
        public string EnvironmentType { get; set; }

        /// <summary>
        /// AsUnixTimestamp makes a set expiry come out as Unix seconds, per the attribute's rule; a
        /// null value leaves it without an expiry.
        /// </summary>
        [Metric("suite_url_ssl_cert_expiry_timestamp_seconds", MetricKind.Gauge, "Unix timestamp when the suite URL SSL certificate expires.", AsUnixTimestamp = true)]
        public DateTime? SuiteUrlSslCertExpiryTimestamp { get; set; }

        [Label("suite_url_ssl_error")]
        public string SuiteUrlSslError { get; set; }

        /// <summary>
        /// Defaults to 1, the constant value named in the help text, so callers need not set it.
        /// </summary>
        [Metric("instance_info", MetricKind.Info, "Matrix42 instance information. Value is always 1, use labels for metadata.")]
        public int Info { get; set; } = 1;
    }
}
