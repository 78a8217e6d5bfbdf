/*
 * Describes one API token for monitoring under the evbetix_wsm_apitokens prefix. Name, creation
 * time, user and the check_valid flag are labels, while Valid and ValidUntil are gauges.
 */
using System;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    [MetricPrefix("evbetix_wsm_apitokens")]
    public class APITokenMetric
    {
        [Label("name")]
        public string Name { get; internal set; }

        [Label("creation_time")]
        public DateTime CreationTime { get; internal set; }

        [Label("user_name")]
        public string User { get; internal set; }

        [Metric("valid", MetricKind.Gauge, "Whether the API token is valid")]
        public bool Valid { get; internal set; }

        /// <summary>
        /// AsUnixTimestamp makes a set expiry come out as Unix seconds, per the attribute's rule.
        /// The setter is internal, so only code with internal access to this assembly can fill it.
        /// </summary>
        [Metric("valid_until", MetricKind.Gauge, "Expiration date of the API token", AsUnixTimestamp = true)]
        public DateTime? ValidUntil { get; internal set; }

        [Label("check_valid")]
        public bool CheckValid { get; internal set; }
    }
}
