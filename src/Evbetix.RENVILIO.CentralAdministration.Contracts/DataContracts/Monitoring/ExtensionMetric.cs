/*
 * Describes one installed extension under the evbetix_wsm_extensions prefix. Name, vendor,
 * version, install and update dates and the updater are labels. LicensingStatus is the only
 * metric, a bool gauge.
 */
using System;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm_extensions")]
    public class ExtensionMetric
    {
        [Label("name")]
        public string Name { get; internal set; }

        [Label("installed_date")]
        public DateTime InstalledDate { get; internal set; }

        [Label("vendor")]
        public string Vendor { get; internal set; }

        [Label("version")]
        public string Version { get; internal set; }

        /// <summary>
        /// Nullable, unlike InstalledDate, so an extension with no recorded update can leave it
        /// without a value.
        /// </summary>
        [Label("last_updated_date")]
        public DateTime? LastUpdatedDate { get; internal set; }

        [Label("updated_by")]
        public string UpdatedBy { get; internal set; }

        [Metric("licensing_status", MetricKind.Gauge, "If the extension is currently licensed")]
        public bool LicensingStatus { get; internal set; }
    }
}
