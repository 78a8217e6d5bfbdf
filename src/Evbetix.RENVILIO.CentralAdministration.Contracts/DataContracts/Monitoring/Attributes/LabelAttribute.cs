using System;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes
{
    /// <summary>
    /// Marks a property as a Prometheus label.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class LabelAttribute : Attribute
    {
        public string Name { get; private set; }

        public LabelAttribute(string name)
        {
            Name = name;
        }
    }
}
