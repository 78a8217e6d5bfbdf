/*
 * Declares one loader per metric contract. Types that describe many items return arrays, while
 * statistics, instance info and server-wide SQL Server figures return a single object. The
 * per-database SQL rows come from a separate loader.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring
{
    public interface IMetricsDataRepository
    {
        APITokenMetric[] LoadAPITokenMetrics();

        StatisticsMetric LoadStatisticMetrics();

        ConfigurationItemMetric[] LoadConfigurationItemMetrics();

        ExtensionMetric[] LoadExtensionMetrics();

        GDIEMetric[] LoadGDIEMetrics();

        WorkerMetric[] LoadWorkerMetrics();

        WorkflowMetric[] LoadWorkflowMetrics();

        InstanceInfoMetric LoadInstanceInfoMetric();

        SqlServerMetric LoadSqlServerMetrics();

        SqlServerDatabaseMetricRow[] LoadSqlServerDatabaseMetrics();
    }
}
