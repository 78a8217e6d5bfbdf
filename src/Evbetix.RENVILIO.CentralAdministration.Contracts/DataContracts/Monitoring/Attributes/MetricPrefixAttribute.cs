using System;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes
{
    /// <summary>
    /// Sets the Prometheus metric name prefix for a type (e.g. "evbetix_wsm").
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class MetricPrefixAttribute : Attribute
    {
        public string Prefix { get; private set; }

        public MetricPrefixAttribute(string prefix)
        {
            Prefix = prefix;
        }
    }
}
