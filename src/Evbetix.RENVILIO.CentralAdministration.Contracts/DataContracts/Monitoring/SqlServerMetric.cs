/*
 * Holds server-wide SQL Server figures under the evbetix_wsm_sqlserver prefix, plus a plain row
 * type for per-database values. Connection and user session counts are non-null ints, and the
 * remaining figures are nullable, so they may be left without a value. The two byte totals are
 * counters meant for rate() queries. SqlServerDatabaseMetricRow is loaded as an array by the
 * repository's LoadSqlServerDatabaseMetrics.
 */
namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring
{
    using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;

    [MetricPrefix("evbetix_wsm_sqlserver")]
    public class SqlServerMetric
    {
        [Metric("connection_count", MetricKind.Gauge, "Number of active connections to the SQL Server instance.")]
        public int ConnectionCount { get; internal set; }

        [Metric("user_session_count", MetricKind.Gauge, "Number of active user sessions.")]
        public int UserSessionCount { get; internal set; }

        /// <summary>
        /// Expected on a 0-100 scale per its help text, not as a 0-1 fraction.
        /// </summary>
        [Metric("buffer_cache_hit_ratio", MetricKind.Gauge, "Buffer cache hit ratio (0-100).")]
        public double? BufferCacheHitRatio { get; internal set; }

        [Metric("page_life_expectancy_seconds", MetricKind.Gauge, "Page life expectancy in seconds.")]
        public long? PageLifeExpectancySeconds { get; internal set; }

        [Metric("waiting_tasks_count", MetricKind.Gauge, "Number of currently waiting tasks (sys.dm_os_waiting_tasks).")]
        public int? WaitingTasksCount { get; internal set; }

        /// <summary>
        /// The help text's MB/sec recipe works like this: a rate() of 10485760 bytes/sec divided by
        /// 1024 and by 1024 again gives 10 MB/sec.
        /// </summary>
        [Metric("database_read_bytes_total", MetricKind.Counter, "Cumulative bytes read from data/log files. Use rate() for bytes/sec; rate(...)/1024/1024 for MB/sec.")]
        public long? DatabaseReadBytesTotal { get; internal set; }

        [Metric("database_write_bytes_total", MetricKind.Counter, "Cumulative bytes written to data/log files. Use rate() for bytes/sec; rate(...)/1024/1024 for MB/sec.")]
        public long? DatabaseWriteBytesTotal { get; internal set; }

        [Metric("processor_time_pct", MetricKind.Gauge, "SQL Server resource pool CPU usage percent (default pool).")]
        public float? ProcessorTimePct { get; internal set; }
    }

    /// <summary>
    /// Has no Label or Metric attributes, unlike the class above. Each row pairs a metric name and
    /// a database name with Label2 and a long Value.
    /// </summary>
    public class SqlServerDatabaseMetricRow
    {
        public string MetricName { get; set; }
        public string DatabaseName { get; set; }
        public string Label2 { get; set; }
        public long Value { get; set; }
    }
}
