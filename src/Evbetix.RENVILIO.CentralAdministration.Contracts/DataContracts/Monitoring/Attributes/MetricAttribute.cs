using System;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes
{
    /// <summary>
    /// Prometheus metric kinds.
    /// </summary>
    public enum MetricKind
    {
        Counter,
        Gauge,
        Histogram,
        Summary,
        Info
    }

    /// <summary>
    /// Marks a property as a Prometheus metric (number or bool).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class MetricAttribute : Attribute
    {
        public string Name { get; private set; }

        public MetricKind Kind { get; private set; }

        public string Help { get; private set; }

        /// <summary>
        /// When true and the property is DateTime or DateTime?, the value is emitted as Unix timestamp (seconds).
        /// </summary>
        public bool AsUnixTimestamp { get; set; }

        public MetricAttribute(string name, MetricKind kind, string help)
        {
            Name = name;
            Kind = kind;
            Help = help ?? "";
        }
    }
}
