/*
 * Declares building the metrics output as one string; disabledTypes defaults to null when omitted.
 */
using System.Collections.Generic;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring
{
    public interface IMetricsProvider
    {
        string BuildMetrics(IReadOnlyCollection<string> disabledTypes = null);
    }
}
