/*
 * Produces Prometheus exposition text from typed metric rows loaded through a repository.
 * BuildMetrics runs each enabled metric block in a fixed order, and all blocks write into one
 * shared PrometheusMetricsBuilder. Every block is timed and guarded. Its outcome becomes a
 * collection result, and those results are emitted last as meta-metrics. Generic rows are turned
 * into HELP/TYPE headers and samples by reflecting over label and metric attributes on their type.
 * SQL Server database rows use their own name-based path. Every sample carries the global env and
 * instance labels after its own labels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring.Attributes;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
using Matrix42.Logging.Contracts;
using update4u.SPS.DataLayer;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring
{
    /// <summary>
    /// Builds Prometheus monitoring text by calling the single-metric builder methods on
    /// <see cref="IMetricsDataRepository"/>.
    /// </summary>
    public class MetricsProvider : IMetricsProvider
    {
        private readonly IMetricsDataRepository metricsDataRepository;
        private readonly ILog logger = LogFactory.GetLog(typeof(MetricsProvider));

        /// <summary>
        /// Prepended with an underscore to each SQL Server database row's MetricName, so
        /// "locks_total" becomes evbetix_wsm_sqlserver_locks_total.
        /// </summary>
        private const string SqlServerDatabaseMetricPrefix = "evbetix_wsm_sqlserver";

        /// <summary>Names of the metric blocks that can be disabled.</summary>
        public static class MetricTypes
        {
            public const string Workflow = "workflow";
            public const string ApiToken = "api_token";
            public const string Statistics = "statistics";
            public const string Extension = "extension";
            public const string ConfigurationItem = "configuration_item";
            public const string Worker = "worker";
            public const string Gdie = "gdie";
            public const string InstanceInfo = "instance_info";
            public const string SqlServer = "sqlserver";
            public const string SqlServerDatabase = "sqlserver_database";
        }

        /// <summary>
        /// Case-insensitive, so a disabled entry of "WORKER" turns off the worker block.
        /// </summary>
        private static readonly StringComparer TypeComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// HELP texts keyed by the bare row MetricName. Names not listed fall back to the name
        /// itself as help.
        /// </summary>
        private static readonly Dictionary<string, string> SqlServerDatabaseMetricHelp = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "db_size_bytes", "Database size in bytes (data + log)." },
            { "db_data_size_bytes", "Data file size in bytes (sum of ROWS files)." },
            { "db_log_size_bytes", "Transaction log file size in bytes (sum of LOG files)." },
            { "recovery_model", "Recovery model (value 1, model name in label)." },
            { "sessions_total", "Total sessions for the database." },
            { "requests_active", "Active requests (status running)." },
            { "requests_waiting", "Requests waiting or runnable." },
            { "requests_blocked", "Blocked requests." },
            { "locks_total", "Total locks for the database." },
            { "max_request_duration_seconds", "Max request duration in seconds." },
            { "last_full_backup_age_seconds", "Seconds since last full backup." },
            { "last_diff_backup_age_seconds", "Seconds since last differential backup." },
            { "last_log_backup_age_seconds", "Seconds since last log backup." }
        };

        public MetricsProvider(IMetricsDataRepository metricsDataRepository)
        {
            this.metricsDataRepository = metricsDataRepository;
        }

        private static bool IsDisabled(IReadOnlyCollection<string> disabled, string type)
        {
            // A null or empty collection disables nothing.
            return disabled != null && disabled.Count > 0 && disabled.Contains(type, TypeComparer);
        }

        public string BuildMetrics(IReadOnlyCollection<string> disabledTypes = null)
        {
            var mb = new PrometheusMetricsBuilder();

            // A failed or empty lookup yields null, which becomes the "unknown" env label rather
            // than aborting the build.
            var envType = GetEnvironmentTypeFromDatabase() ?? "unknown";
            var instance = Environment.MachineName;
            // Shared by every block and appended after each row's own labels, so every sample
            // carries env and instance.
            Dictionary<string,string> globalLabels = new Dictionary<string,string>() { { "env", envType },{ "instance", instance } };
            var collectionResults = new List<MetricCollectionResult>();

            RunMetricBlock(disabledTypes, MetricTypes.Workflow, collectionResults, mb, globalLabels, () =>
            {
                var rows = metricsDataRepository.LoadWorkflowMetrics();
                Emit(rows, mb, globalLabels);
            });

            RunMetricBlock(disabledTypes, MetricTypes.ApiToken, collectionResults, mb, globalLabels, () =>
            {
                var rows = metricsDataRepository.LoadAPITokenMetrics();
                Emit(rows, mb, globalLabels);
            });

            RunMetricBlock(disabledTypes, MetricTypes.Statistics, collectionResults, mb, globalLabels, () =>
            {
                var row = metricsDataRepository.LoadStatisticMetrics();
                // Single-row loaders are wrapped in an array so they go through the same batch
                // Emit path.
                Emit(new[] { row }, mb, globalLabels);
            });

            RunMetricBlock(disabledTypes, MetricTypes.Extension, collectionResults, mb, globalLabels, () =>
            {
                var rows = metricsDataRepository.LoadExtensionMetrics();
                Emit(rows, mb, globalLabels);
            });

            RunMetricBlock(disabledTypes, MetricTypes.ConfigurationItem, collectionResults, mb, globalLabels, () =>
            {
                var rows = metricsDataRepository.LoadConfigurationItemMetrics();
                Emit(rows, mb, globalLabels);
            });

            RunMetricBlock(disabledTypes, MetricTypes.Worker, collectionResults, mb, globalLabels, () =>
            {
                var workers = metricsDataRepository.LoadWorkerMetrics();
                // Workers are emitted first, then their nested app-status and database-connection
                // rows, each as its own row type with its own headers.
                Emit(workers, mb, globalLabels);
                Emit(workers.SelectMany(w => w.WorkerAppStatus), mb, globalLabels);
                Emit(workers.SelectMany(w => w.WorkerDatabaseConnections), mb, globalLabels);
            });

            RunMetricBlock(disabledTypes, MetricTypes.Gdie, collectionResults, mb, globalLabels, () =>
            {
                var rows = metricsDataRepository.LoadGDIEMetrics();
                Emit(rows, mb, globalLabels);
            });

            RunMetricBlock(disabledTypes, MetricTypes.InstanceInfo, collectionResults, mb, globalLabels, () =>
            {
                var row = metricsDataRepository.LoadInstanceInfoMetric();
                Emit(new[] { row }, mb, globalLabels);
            });

            RunMetricBlock(disabledTypes, MetricTypes.SqlServer, collectionResults, mb, globalLabels, () =>
            {
                var row = metricsDataRepository.LoadSqlServerMetrics();
                Emit(new[] { row }, mb, globalLabels);
            });

            RunMetricBlock(disabledTypes, MetricTypes.SqlServerDatabase, collectionResults, mb, globalLabels, () =>
            {
                var rows = metricsDataRepository.LoadSqlServerDatabaseMetrics();
                EmitSqlServerDatabaseMetrics(rows, mb, globalLabels);
            });

            // Emit monitoring meta-metrics
            Emit(collectionResults, mb, globalLabels);

            return mb.ToString();
        }

        private void RunMetricBlock(IReadOnlyCollection<string> disabledTypes, string metricType, List<MetricCollectionResult> collectionResults, PrometheusMetricsBuilder mb, Dictionary<string, string> globalLabels, Action block)
        {
            if (IsDisabled(disabledTypes, metricType))
            {
                // Disabled blocks are skipped silently and add no collection result, so they are
                // absent from the meta-metrics.
                return;
            }
            var sw = Stopwatch.StartNew();
            bool success = false;
            try
            {
                block();
                success = true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so later blocks still run. Any lines the
                // block wrote before throwing remain in the output.
                logger.Error("Failed to collect the " + metricType + " metrics.", ex);
            }
            finally
            {
                sw.Stop();
                // Recorded in finally so both outcomes are counted: success as 1 or 0, and elapsed
                // wall time in milliseconds.
                collectionResults.Add(new MetricCollectionResult() { MetricType = metricType, Success = success ? 1 : 0, DurationMs = sw.Elapsed.TotalMilliseconds });
            }
        }

        private void EmitSqlServerDatabaseMetrics(IEnumerable<SqlServerDatabaseMetricRow> rows, PrometheusMetricsBuilder mb, Dictionary<string, string> extraLabels)
        {
            if (rows == null) return;
            // Tracks which full names already had HELP/TYPE written, so the header appears once,
            // just before that metric's first sample.
            var declared = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                var fullName = SqlServerDatabaseMetricPrefix + "_" + row.MetricName;
                if (!declared.Contains(fullName))
                {
                    declared.Add(fullName);
                    if (!SqlServerDatabaseMetricHelp.TryGetValue(row.MetricName, out var help))
                        help = row.MetricName;
                    mb.Help(fullName, help).Type(fullName, MetricType.Gauge);
                }
                var labels = new List<Tuple<string, string>>
                {
                    Tuple.Create("db_name", row.DatabaseName ?? "")
                };
                // The label2 label is only added when it has content, so rows without it carry
                // just db_name plus the global labels.
                if (!string.IsNullOrEmpty(row.Label2))
                    labels.Add(Tuple.Create("label2", row.Label2));
                foreach (var kv in extraLabels)
                    labels.Add(Tuple.Create(kv.Key, kv.Value));
                mb.Gauge(fullName, row.Value, labels, null);
            }
        }

        /// <summary>
        /// Emits a batch of rows (one model type), using attribute metadata on <typeparamref name="T"/>.
        /// </summary>
        public void Emit<T>(IEnumerable<T> rows, PrometheusMetricsBuilder mb, Dictionary<string, string> extraLabels)
        {
            if (rows == null)
            {
                return;
            }

            var type = typeof(T);
            var typePrefix = type.GetCustomAttribute<MetricPrefixAttribute>();
            // With no prefix attribute, metric names are used unchanged (see FullMetricName).
            var prefix = typePrefix?.Prefix ?? "";

            // NonPublic is included, so attributed private properties also take part.
            var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var labelProps = new List<PropertyInfo>();
            var metricProps = new List<Tuple<PropertyInfo, MetricAttribute>>();

            foreach (var p in props)
            {
                // The label check comes first, so a property carrying both attributes is treated
                // only as a label.
                if (p.GetCustomAttribute<LabelAttribute>() != null)
                {
                    labelProps.Add(p);
                    continue;
                }
                var ma = p.GetCustomAttribute<MetricAttribute>();
                if (ma != null)
                {
                    metricProps.Add(Tuple.Create(p, ma));
                }
            }

            foreach (var m in metricProps)
            {
                var pa = m.Item2;
                var full = FullMetricName(prefix, pa.Name);
                mb.Help(full, pa.Help).Type(full, ToBuilderType(pa.Kind));
            }

            foreach (var instance in rows)
            {
                var labels = new List<Tuple<string, string>>();
                for (var i = 0; i < labelProps.Count; i++)
                {
                    var p = labelProps[i];
                    var attr = p.GetCustomAttribute<LabelAttribute>();
                    var name = attr.Name;
                    var val = p.GetValue(instance, null);
                    // Null label values become empty strings. Other values are formatted with the
                    // invariant culture, for example 1.5 gives "1.5" in any locale.
                    var str = val == null ? "" : Convert.ToString(val, CultureInfo.InvariantCulture);
                    labels.Add(Tuple.Create(name, str));
                }
                foreach (var kv in extraLabels)
                {
                    labels.Add(Tuple.Create(kv.Key, kv.Value));
                }

                for (var j = 0; j < metricProps.Count; j++)
                {
                    var mp = metricProps[j];
                    var pi = mp.Item1;
                    var attr = mp.Item2;
                    var full = FullMetricName(prefix, attr.Name);
                    var val = pi.GetValue(instance, null);
                    var num = TryConvertValue(val, attr);
                    if (num == null)
                    {
                        // Values that cannot be converted are skipped, so a row may emit fewer
                        // samples than there are metric properties.
                        continue;
                    }
                    // Counter and Gauge write the same sample line, so Kind only affects the TYPE
                    // header.
                    switch (attr.Kind)
                    {
                        case MetricKind.Counter:
                            mb.Counter(full, num.Value, labels);
                            break;
                        case MetricKind.Gauge:
                        case MetricKind.Info:
                            mb.Gauge(full, num.Value, labels);
                            break;
                        default:
                            mb.Gauge(full, num.Value, labels);
                            break;
                    }
                }
            }
        }

        private MetricType ToBuilderType(MetricKind kind)
        {
            switch (kind)
            {
                case MetricKind.Counter: return MetricType.Counter;
                case MetricKind.Gauge: return MetricType.Gauge;
                // Info has no Prometheus type of its own and is declared as a gauge.
                case MetricKind.Info: return MetricType.Gauge;
                case MetricKind.Histogram: return MetricType.Histogram;
                case MetricKind.Summary: return MetricType.Summary;
                default: return MetricType.Gauge;
            }
        }

        private string FullMetricName(string prefix, string name)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return name;
            }
            // Example: prefix "worker" and name "up" give "worker_up".
            return prefix + "_" + name;
        }

        private readonly DateTime UnixEpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private double? TryConvertValue(object raw, MetricAttribute meta)
        {
            if (raw == null)
            {
                return null;
            }
            // Timestamp metrics become seconds since the Unix epoch. For example, 1970-01-01
            // 00:01:00 UTC gives 60, and an unparseable value gives null.
            if (meta.AsUnixTimestamp)
            {
                if (!TryGetDateTimeUtc(raw, out var dt))
                {
                    return null;
                }
                return (dt - UnixEpochUtc).TotalSeconds;
            }
            // Checked before IConvertible, because bool formats as "True", which double.TryParse
            // would reject. The result is 1 or 0.
            if (raw is bool b)
            {
                return b ? 1.0 : 0.0;
            }
            // Enums convert through their underlying numeric value. Formatting one as a string
            // would give its name, which does not parse.
            if (raw is Enum en)
            {
                return Convert.ToDouble(en, CultureInfo.InvariantCulture);
            }
            if (raw is TimeSpan ts)
            {
                // Durations are reported in seconds, for example 90 seconds gives 90.
                return ts.TotalSeconds;
            }
            if (raw is IConvertible)
            {
                // Numbers and numeric strings go through invariant formatting and parsing.
                // NumberStyles.Any also accepts group separators, so "1,234" gives 1234.
                if (double.TryParse(
                    Convert.ToString(raw, CultureInfo.InvariantCulture),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var d))
                {
                    return d;
                }
            }
            return null;
        }

        private bool TryGetDateTimeUtc(object raw, out DateTime dt)
        {
            if (raw is DateTime d)
            {
                // Local and Unspecified kinds are converted with ToUniversalTime, which treats
                // them as local time.
                dt = (d.Kind == DateTimeKind.Utc) ? d : d.ToUniversalTime();
                return true;
            }
            // Other values are parsed as text, and text without an offset is taken as UTC, so
            // "2000-01-01" gives 946684800 seconds after the epoch.
            if (DateTime.TryParse(
                Convert.ToString(raw, CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out dt))
            {
                dt = (dt.Kind == DateTimeKind.Utc) ? dt : dt.ToUniversalTime();
                return true;
            }
            return false;
        }

        // ---------------------------- DB lookups -----------------------------

        private static string GetEnvironmentTypeFromDatabase()
        {
            try
            {
                var request = new FragmentRequestBase(
                    SPSDataEngineSchemaReader.ClassGetIDFromName("SPSGlobalConfigurationClassBase"),
                    ColumnSelectOption.JustSpecified,
                    "EnvironmentType.DisplayString as EnvironmentType");
                request.IsSecured = update4u.SPS.DataLayer.Security.IsSecured.UseAlways;
                request.Load();

                // Only the first row of the first table is read. No rows falls through to null.
                if (request.DataSet.Tables.Count > 0 && request.DataSet.Tables[0].Rows.Count > 0)
                {
                    return NormalizeEnvironmentType(request.DataSet.Tables[0].Rows[0].Field<string>("EnvironmentType"));
                }
            }
            catch
            {
                // Any lookup failure gives null, which the caller turns into "unknown".
                return null;
            }

            return null;
        }

        internal static string NormalizeEnvironmentType(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return null;
            }

            // Matching is done on the trimmed lower-case text, for example " Production " contains
            // "prod" and gives "prod".
            var normalized = rawValue.Trim().ToLowerInvariant();
            if (normalized.Contains("prod"))
            {
                return "prod";
            }
            // "prod" is tested first, so a value containing both "prod" and "dev" maps to "prod".
            if (normalized.Contains("dev") || normalized == "entwicklung")
            {
                return "dev";
            }
            // Any other non-blank value, for example "Staging", is reported as "test".
            return "test";
        }
    }
}
