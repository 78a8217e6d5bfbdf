/*
 * Gathers platform and SQL Server figures for a metrics exporter. Each public Load method reads
 * one area through the SPS data layer, direct SQL or reflection, then shapes the rows into
 * contract metric objects. Workflow and configuration-item sets go through a lock-guarded
 * TtlCache, so concurrent scrapes within 60 seconds share one query. The suite URL certificate
 * probe runs off-thread through BackgroundRefreshCache, and callers read whatever it last
 * produced. Each SQL Server section runs in its own try/catch. A failure recognised as a
 * permission denial adds a key to a static skip set, and that section is not queried again for the
 * life of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Threading;
using System.Data.SqlClient;
using Microsoft.Win32;
using update4u.SPS.DataLayer;
using update4u.SPS.DataLayer.Command;
using Matrix42.Hosting.Contracts;
using Matrix42.Logging.Contracts;
using Matrix42.Auth.Contracts.Cache;
using Matrix42.Auth.Contracts.Authorization;
using Matrix42.Auth.STS.Cache;
using Matrix42.Common.Collections;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring;
using Newtonsoft.Json.Linq;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring
{
    /// <summary>
    /// The instance owns the caches, so caching only helps while the same instance serves
    /// successive scrapes. The permission-skip set and the probe lock are static and shared by
    /// every instance.
    /// </summary>
    public class MetricsDataRepository : IMetricsDataRepository
    {
        /// <summary>
        /// Heavy metric sets (workflows, configuration items) take several seconds to compute on a
        /// loaded server, so we coalesce repeated /metrics scrapes within this TTL into a single
        /// computation.
        /// </summary>
        private const int HeavyMetricsCacheSeconds = 60;
        /// <summary>
        /// Age in seconds after which a cached probe result counts as stale and a background
        /// refresh is queued; the stale result is still served meanwhile.
        /// </summary>
        private const int SuiteUrlHealthRefreshSeconds = 300;
        /// <summary>
        /// Applied to both Timeout and ReadWriteTimeout of the probe request.
        /// </summary>
        private const int SuiteUrlRequestTimeoutMs = 2000;

        /// <summary>
        /// Keys into PermissionSkipKeys, one per independently guarded query in
        /// LoadSqlServerMetrics. Nothing in this class removes entries, so once a key is added its
        /// query stays off until the process restarts.
        /// </summary>
        private const string SkipKeySqlServerInstanceCore = "sqlserver_instance_core";
        private const string SkipKeySqlServerInstanceWaiting = "sqlserver_instance_waiting_tasks";
        private const string SkipKeySqlServerInstanceIo = "sqlserver_instance_io";
        private const string SkipKeySqlServerInstanceCpu = "sqlserver_instance_cpu";

        /// <summary>
        /// Used only to fetch the IAuthorizationCache for the current session count.
        /// </summary>
        private readonly IDependencyResolver dependencyResolver;
        private readonly ILog logger;
        /// <summary>
        /// Keep the workflow and configuration-item caches; the producers are the Uncached methods,
        /// wired in the constructor.
        /// </summary>
        private readonly TtlCache<WorkflowMetric[]> workflowMetricsCache;
        private readonly TtlCache<ConfigurationItemMetric[]> configurationItemMetricsCache;
        private readonly BackgroundRefreshCache<SuiteUrlHealthResult> suiteUrlHealthCache;

        /// <summary>
        /// Written on the scrape thread just before each suiteUrlHealthCache.Get and read by the
        /// producer lambda on a pool thread, so volatile lets that thread see the latest value. A
        /// refresh probes whichever URL was stored last, not necessarily the one from the scrape
        /// that queued it.
        /// </summary>
        private volatile string suiteUrlForHealthProbe;

        private static readonly object PermissionSkipLock = new object();
        /// <summary>
        /// Static, so a skip recorded by any repository instance applies to all of them. Keys
        /// compare case-insensitively and are only touched under PermissionSkipLock, because
        /// scrapes may run in parallel.
        /// </summary>
        private static readonly HashSet<string> PermissionSkipKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Sentinel value surfaced to the exporter while the background suite-URL probe is still running.
        // Emitted as a dedicated 'pending' label value instead of being perpetually reset to 'unknown',
        // so the dashboard can distinguish "probe in progress" from "probe failed / URL missing".
        private static readonly SuiteUrlHealthResult SuiteUrlHealthPending = new SuiteUrlHealthResult { SslError = "pending" };
        /// <summary>
        /// Serialises probes across all instances, because
        /// ServicePointManager.ServerCertificateValidationCallback is process-wide and each probe
        /// swaps its own callback in and restores the previous one.
        /// </summary>
        private static readonly object SuiteUrlHealthCheckLock = new object();

        /// <summary>
        /// Result of one probe, shared by every reader after it is cached; the shown code never
        /// changes it after the probe returns it.
        /// </summary>
        private sealed class SuiteUrlHealthResult
        {
            /// <summary>
            /// One of 'none', comma-joined policy flags, 'skipped', 'request_failed', 'unknown', or
            /// the pending sentinel's value.
            /// </summary>
            public string SslError;
            /// <summary>
            /// Server certificate NotAfter; null when no handshake callback ran or the certificate
            /// could not be read.
            /// </summary>
            public DateTime? CertExpiry;
        }

        /// <summary>
        /// Refresh-ahead cache: a call to <see cref="Get"/> never blocks on the slow probe. The
        /// first call returns the supplied cold value and kicks off a background refresh; once a
        /// value exists, a stale value is returned immediately while a background refresh runs.
        /// </summary>
        private sealed class BackgroundRefreshCache<T>
        {
            private readonly int ttlSeconds;
            private readonly Func<T> producer;
            private readonly Action<Exception> onError;
            private T value;
            private bool hasValue;
            private DateTime computedUtc;
            /// <summary>
            /// Used as a 0/1 flag through Interlocked, so at most one refresh is queued at a time.
            /// It is cleared in finally even when the producer throws.
            /// </summary>
            private int refreshing;
            /// <summary>
            /// Guards value, hasValue and computedUtc so readers never see a value paired with
            /// another refresh's timestamp.
            /// </summary>
            private readonly object gate = new object();

            public BackgroundRefreshCache(int ttlSeconds, Func<T> producer, Action<Exception> onError)
            {
                this.ttlSeconds = ttlSeconds;
                this.producer = producer;
                this.onError = onError;
            }

            /// <summary>
            /// coldValue is only returned until the first refresh succeeds; after that the last
            /// good value is returned, even if later refreshes fail. Example with ttl 300: the
            /// first call returns coldValue and queues a probe; a call 10 seconds after the probe
            /// finished returns its result; a call 301 seconds after returns that same result and
            /// queues another probe.
            /// </summary>
            public T Get(T coldValue)
            {
                T result;
                bool had;
                bool fresh;
                // The three fields are snapshotted together under the gate, but the refresh is
                // started outside the lock so a caller never holds it while queueing work.
                lock (gate)
                {
                    result = value;
                    had = hasValue;
                    fresh = hasValue && (DateTime.UtcNow - computedUtc).TotalSeconds < ttlSeconds;
                }

                // Callers arriving before the first refresh completes all get coldValue; only the
                // refresh already in flight will fill the cache.
                if (!had)
                {
                    TriggerRefresh();
                    return coldValue;
                }

                // A stale value is still served; only later calls see the outcome of the refresh
                // queued here.
                if (!fresh)
                {
                    TriggerRefresh();
                }

                return result;
            }

            private void TriggerRefresh()
            {
                // Only the caller that flips refreshing from 0 to 1 queues work. Others return at
                // once, so a burst of stale reads starts a single probe.
                if (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        // The producer runs outside the gate, so Get is never blocked by a slow
                        // probe; only publishing the new value takes the lock.
                        var freshValue = producer();
                        lock (gate)
                        {
                            value = freshValue;
                            hasValue = true;
                            computedUtc = DateTime.UtcNow;
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the previous value and timestamp stay as they were. The next
                        // Get therefore finds the value still stale and queues another attempt;
                        // with no value yet, callers keep receiving coldValue.
                        onError?.Invoke(ex);
                    }
                    finally
                    {
                        // Reset even after an exception, otherwise no refresh could ever be queued
                        // again.
                        Interlocked.Exchange(ref refreshing, 0);
                    }
                });
            }
        }

        /// <summary>
        /// TTL cache that also coalesces concurrent calls. The first caller holds the lock while it
        /// computes; any caller that arrives during the computation sees a fresh value and returns
        /// immediately instead of triggering another (heavy) concurrent computation.
        /// </summary>
        private sealed class TtlCache<T>
        {
            private readonly int ttlSeconds;
            private readonly Func<T> producer;
            private T value;
            private bool hasValue;
            private DateTime computedUtc;
            private readonly object gate = new object();

            public TtlCache(int ttlSeconds, Func<T> producer)
            {
                this.ttlSeconds = ttlSeconds;
                this.producer = producer;
            }

            /// <summary>
            /// The producer runs while the lock is held, so callers arriving mid-computation wait
            /// and then take the new value instead of starting a second heavy query. If the
            /// producer throws, the exception reaches this caller, the old value and timestamp
            /// stay, and the next call retries.
            /// </summary>
            public T Get()
            {
                lock (gate)
                {
                    // Example with ttl 60: a value computed at t=0 is reused by every call up to
                    // t=59.9; the first call at t=60 or later recomputes it.
                    if (!hasValue || (DateTime.UtcNow - computedUtc).TotalSeconds >= ttlSeconds)
                    {
                        // Callers receive the same array instance until the next recompute, so
                        // they must treat it as read-only.
                        value = producer();
                        hasValue = true;
                        computedUtc = DateTime.UtcNow;
                    }

                    return value;
                }
            }
        }

        /// <summary>
        /// Only builds the caches; no query or probe runs until the first Load call reaches them.
        /// </summary>
        public MetricsDataRepository(IDependencyResolver dependencyResolver, ILog logger)
        {
            this.dependencyResolver = dependencyResolver;
            this.logger = logger;

            // Cache heavy metric sets so that repeated Prometheus scrapes within the TTL window do not redo the work.
            workflowMetricsCache = new TtlCache<WorkflowMetric[]>(
                HeavyMetricsCacheSeconds,
                LoadWorkflowMetricsUncached);
            configurationItemMetricsCache = new TtlCache<ConfigurationItemMetric[]>(
                HeavyMetricsCacheSeconds,
                LoadConfigurationItemMetricsUncached);

            // Suite URL health is a blocking external TLS probe. Refresh it on a background thread so
            // the metrics page is never held open waiting for the probe or its timeout.
            suiteUrlHealthCache = new BackgroundRefreshCache<SuiteUrlHealthResult>(
                SuiteUrlHealthRefreshSeconds,
                () => ProbeSuiteUrlHealth(suiteUrlForHealthProbe),
                ex => logger.Debug("Background suite URL health refresh failed.", ex));
        }

        /// <summary>
        /// Detect genuine SQL Server permission denials so a metric set can be skipped instead of
        /// being logged on every Prometheus scrape. Only SQL Server error codes and permission
        /// keywords count; anything else (schema errors, parameter errors, etc.) is returned false
        /// so it stays loggable.
        /// </summary>
        private static bool IsPermissionStyleFailure(Exception ex)
        {
            // A null exception is never treated as a permission failure.
            if (ex == null)
            {
                return false;
            }

            if (ex is SqlException sqlEx)
            {
                // One error in the collection carrying any of the listed numbers is enough; this
                // number check is the only test specific to SqlException.
                foreach (SqlError err in sqlEx.Errors)
                {
                    var n = err.Number;
                    if (n == 229 || n == 230 || n == 297 || n == 500)
                    {
                        return true;
                    }
                }
            }

            // Other exceptions, and SqlExceptions without a listed number, fall back to a
            // case-insensitive text search over the message and the first inner exception's
            // message. For example, 'Access DENIED' matches on 'denied'. Deeper inner exceptions
            // are not inspected.
            var message = (ex.Message ?? string.Empty) + " " + (ex.InnerException?.Message ?? string.Empty);
            return message.IndexOf("permission", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checked before each guarded SQL section; a true result skips that query with no log
        /// entry.
        /// </summary>
        private static bool IsPermissionSkipped(string key)
        {
            lock (PermissionSkipLock)
            {
                return PermissionSkipKeys.Contains(key);
            }
        }

        /// <summary>
        /// HashSet.Add ignores duplicates, so repeated failures on the same key change nothing.
        /// </summary>
        private static void SetPermissionSkipped(string key)
        {
            lock (PermissionSkipLock)
            {
                PermissionSkipKeys.Add(key);
            }
        }

        /// <summary>
        /// Helper method for loading data from the SPS instance.
        /// </summary>
        /// <param name="className"></param>
        /// <param name="columns"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        internal static DataTable Load(string className, string columns, string filter)
        {
            // Resolves the class name to its class ID and selects the given column expressions,
            // written in the data layer's own syntax with aliases and SUBQUERY. The Where text is
            // passed through as given; every caller here uses '1=1' to take all rows.
            var fragmentRequest = new FragmentRequestBase(SPSDataEngineSchemaReader.ClassGetIDFromName(className), ColumnSelectOption.List, columns)
            {
                IsSecured = update4u.SPS.DataLayer.Security.IsSecured.No,
                Where = filter
            };
            fragmentRequest.Load();

            // Only the first table is returned. Callers read columns by the aliases in their
            // column list, so renaming an alias means changing the matching row.Field name too.
            return fragmentRequest.DataSet.Tables[0];
        }

        /// <summary>
        /// Raw data for all GDIE imports
        /// </summary>
        /// <returns>Array of metrics for all GDIE Imports</returns>
        public GDIEMetric[] LoadGDIEMetrics()
        {
            // LastResult and LastRun are read as nullable, so imports that have never run yield
            // nulls rather than a cast failure.
            return Load("GDIEImportClassBase", "Name, LastResult,LastResult.DisplayString as LastResult_Name, LastAccessed as LastRun", "1=1").AsEnumerable().Select(row =>
            {
                return new GDIEMetric
                {
                    Name = row.Field<string>("Name"),
                    LastResult = row.Field<int?>("LastResult"),
                    LastResultName = row.Field<string>("LastResult_Name"),
                    LastRun = row.Field<DateTime?>("LastRun")
                };
            }).ToArray();
        }

        /// <summary>
        /// Raw data for all Workers and their Applications.
        /// </summary>
        /// <returns>An array of <see cref="WorkerMetric"/></returns>
        public WorkerMetric[] LoadWorkerMetrics()
        {
            // Maps each status Value to its display text, used below to name every worker
            // application's Status. ToDictionary throws if two rows share a Value.
            Dictionary<int, string> statuses = Load("PLSLWorkerPickupStatus",
                                                    "Value, DisplayString",
                                                    "1=1").AsEnumerable().ToDictionary(row => row.Field<int>("Value"),
                                                                                       row => row.Field<string>("DisplayString"));

            // State, Trusted, IsLocal, IsDefault and the three DBConnection columns are read as
            // non-nullable int, so they must be filled on every worker row.
            return Load("PLSLWorkerClassBase",
                        @"ComputerName, State,State.DisplayString as State_Name, TokenExpirationDate, LastUpdatedDate, ComputerAlias, Trusted, IsLocal, IsDefault, 
ProductionDBConnection.DisplayString as ProductionDBConnection_Name, ProductionDBConnection, 
WFInstanceDBConnection.DisplayString as WFInstanceDBConnection_Name, WFInstanceDBConnection, 
WFMonitoringDBConnection.DisplayString as WFMonitoringDBConnection_Name, WFMonitoringDBConnection, 
ApplicationsState",
                        "1=1").AsEnumerable().Select(row =>
                        {
                            int state = row.Field<int>("State");
                            var computerAlias = row.Field<string>("ComputerAlias");

                            var tokenExpiration = row.Field<DateTime?>("TokenExpirationDate");
                            // Example: a worker in state 2 with no TokenExpirationDate counts as
                            // running; state 1 with an expiry already past does not; any state
                            // other than 8, 1 or 2 never does.
                            bool running = false;
                            //Running -> Running, Idle, Stopping
                            if (state == 8 || state == 1 || state == 2)
                            {
                                // The expiry is compared with UtcNow, so the stored value is
                                // treated as UTC.
                                if (!tokenExpiration.HasValue || tokenExpiration.Value > DateTime.UtcNow)
                                {
                                    running = true;
                                }
                            }

                            var workerAppStatusMetrics = new List<WorkerAppStatusMetric>();
                            var workerDatabaseConnectionMetrics = new List<WorkerDatabaseConnectionMetric>();
                            // Each prefix is joined to 'DBConnection' and 'DBConnection_Name' to
                            // reach the column pairs selected above. Adding a connection here also
                            // means adding both columns to the select list.
                            string[] connectionNames = new string[]
                            {
                                "Production",
                                "WFInstance",
                                "WFMonitoring",

                            };
                            foreach (string connectionName in connectionNames)
                            {
                                workerDatabaseConnectionMetrics.Add(new WorkerDatabaseConnectionMetric
                                {
                                    Name = connectionName,
                                    State = row.Field<int>(connectionName + "DBConnection"),
                                    StateName = row.Field<string>(connectionName + "DBConnection" + "_Name"),
                                    Worker = computerAlias
                                });
                            }

                            var applicationsState = row.Field<string>("ApplicationsState");
                            // ApplicationsState must hold a JSON array of objects. Application and
                            // Status are dereferenced directly, so they must be present, while a
                            // missing StatusMessage gives null.
                            foreach (JObject jsonApp in JArray.Parse(applicationsState))
                            {
                                var workerAppStatus = new WorkerAppStatusMetric
                                {
                                    Name = jsonApp["Application"].ToString(),
                                    StatusMessage = jsonApp["StatusMessage"]?.ToString(),
                                    Status = jsonApp["Status"].Value<int>(),
                                    LastUpdated = jsonApp["LastUpdated"].Value<DateTime?>(),
                                    Worker = computerAlias
                                };
                                // Status values missing from the lookup are labelled 'Unknown'
                                // rather than failing the whole worker.
                                if (statuses.ContainsKey(workerAppStatus.Status))
                                {
                                    workerAppStatus.StatusName = statuses[workerAppStatus.Status];
                                }
                                else
                                {
                                    workerAppStatus.StatusName = "Unknown";
                                }
                                workerAppStatusMetrics.Add(workerAppStatus);
                            }

                            // The int flags become booleans by comparing with 1; any other value,
                            // such as 2, reads as false.
                            return new WorkerMetric
                            {
                                Running = running,
                                ComputerName = row.Field<string>("ComputerName"),
                                Name = computerAlias,
                                State = state,
                                StateName = row.Field<string>("State_Name"),
                                TokenExpirationDate = tokenExpiration,
                                LastUpdatedDate = row.Field<DateTime?>("LastUpdatedDate"),
                                Trusted = row.Field<int>("Trusted") == 1,
                                IsLocal = row.Field<int>("IsLocal") == 1,
                                IsDefault = row.Field<int>("IsDefault") == 1,
                                WorkerAppStatus = workerAppStatusMetrics.ToArray(),
                                WorkerDatabaseConnections = workerDatabaseConnectionMetrics.ToArray()
                            };
                        }).ToArray();
        }

        /// <summary>
        /// Raw data for all platform extensions
        /// </summary>
        /// <returns>An array of Extension information</returns>
        public ExtensionMetric[] LoadExtensionMetrics()
        {
            // UpdatedBy is the user's full name, or just the last name when the concatenation is
            // null. LicensingStatus is forced to 1 for packages without RequiredLicenses, so they
            // report as licensed.
            var metric = Load("PDRConfigurationPackageClassBase",
@"Name, InstalledDate,
Vendor, Version, LastUpdatedDate, 
ISNULL(UpdatedBy[FirstName + ' ' + LastName],UpdatedBy.LastName) as UpdatedBy,
(CASE WHEN(RequiredLicenses is NULL) THEN 1 else LicensingStatus END ) as LicensingStatus
",
"1=1");

            //v3 classbase
            if (SPSDataEngineSchemaReader.ClassExists("EVBETIXProductClassBase"))
            {
                // Read once and scanned again for each package row; matching uses object Equals on
                // the two Name cells.
                var licM42v3 = Load("EVBETIXProductClassBase",
                    "Name, Licensed",
                    "1=1").AsEnumerable();

                //Workaround for RENVILIO v3. We need to check the licensing status of the extensions from the new RENVILIO v3 classbase.
                foreach (DataRow row in metric.Rows)
                {
                    // Example: package 'X' with LicensingStatus 1 and a product row 'X' with
                    // Licensed 0 ends up unlicensed. Packages with no product row keep the value
                    // from the first query.
                    var licMatch = licM42v3.FirstOrDefault(p => Equals(p["Name"], row["Name"]));
                    if (licMatch != null)
                    {
                        row["LicensingStatus"] = licMatch["Licensed"];
                    }
                }
            }

            // InstalledDate is read as non-nullable, so every package row needs one;
            // LicensingStatus counts as licensed only when it equals 1.
            return metric.AsEnumerable().Select(row =>
            {
                return new ExtensionMetric
                {
                    Name = row.Field<string>("Name"),
                    InstalledDate = row.Field<DateTime>("InstalledDate"),
                    Vendor = row.Field<string>("Vendor"),
                    Version = row.Field<string>("Version"),
                    LastUpdatedDate = row.Field<DateTime?>("LastUpdatedDate"),
                    UpdatedBy = row.Field<string>("UpdatedBy"),
                    LicensingStatus = row.Field<int>("LicensingStatus") == 1
                };
            }).ToArray();
        }

        /// <summary>
        /// Metrics about Schema, Email and Attachments
        /// </summary>
        /// <returns>An array of <see cref="StatisticsMetric"/></returns>
        public StatisticsMetric LoadStatisticMetrics()
        {
            // SchemaVersion only serves as the row source for the five SUBQUERY totals, which
            // never reference it, so each row repeats the same figures. Emails are pending when
            // not sent and status is not 3003, sent when Sent = 1 with status 3001, and failed on
            // status 3003 whatever Sent holds. Attachment figures count only uploaded files; with
            // none, SUM gives NULL and the size is 0.
            var metric = Load("SchemaVersion",
@"
SUBQUERY(SPSEmailClassBase as e, COUNT(all,1), e.Status <> 3003 AND e.Sent = 0) as pending_email,
SUBQUERY(SPSEmailClassBase as e, COUNT(all,1), e.Status = 3001 AND e.Sent = 1) as sent_email,
SUBQUERY(SPSEmailClassBase as e, COUNT(all,1), e.Status = 3003) as failed_email,
SUBQUERY(DWPFileInfo as dwp, COUNT(all,1), dwp.Uploaded = 1) as attachments_count,
SUBQUERY(DWPFileInfo as dwp, SUM(dwp.Size), dwp.Uploaded = 1) as attachments_size
",
"1=1");

            int? currentSessions = null;
            try
            {
                // The session count is read from the authorization cache's internal store through
                // reflection, because the Cache property is static and non-public on the generic
                // base class.
                IAuthorizationCache authCache = dependencyResolver.Get<IAuthorizationCache>();
                if (authCache is CacheBase<AuthorizationInfo>)
                {
                    var type = authCache.GetType().BaseType;
                    // The direct base type must be the generic CacheBase`1. A class deriving from
                    // it through another layer fails this check, and the session count stays null.
                    if (type == null || !type.IsGenericType || type.GetGenericTypeDefinition().Name != "CacheBase`1")
                        throw new InvalidOperationException("Instance does not inherit from CacheBase<T>");

                    var cacheProperty = type.GetProperty("Cache", BindingFlags.Static | BindingFlags.NonPublic);
                    if (cacheProperty == null)
                        throw new MissingMemberException("Cache property not found");

                    // The property is static, so reflection ignores the authCache target passed
                    // here.
                    var cacheObj = (ICollectionCache<string, AuthorizationInfo>)cacheProperty.GetValue(authCache);
                    //Subtract one, because the last entry is a query for a wildcard token. We do not want to count this query as an actual session.
                    currentSessions = Math.Max(cacheObj.Keys.Count() - 1, 0);
                }
            }
            catch (Exception ex)
            {
                // A reflection or cast failure only costs the session figure; CurrentSessions
                // stays null and the other statistics are still returned.
                logger.Debug("Failed to get authorization cache data.", ex);
            }

            // First() keeps one row, since every row carries the same totals, and throws if
            // SchemaVersion has no row at all.
            return metric.AsEnumerable().Select(row =>
            {
                return new StatisticsMetric
                {
                    PendingEmails = row.Field<int>("pending_email"),
                    SentEmails = row.Field<int>("sent_email"),
                    FailedEmails = row.Field<int>("failed_email"),
                    Attachments = row.Field<int>("attachments_count"),
                    AttachmentsSize = row.Field<long?>("attachments_size") ?? 0,
                    CurrentSessions = currentSessions
                };
            }).First();
        }

        /// <summary>
        /// Raw data for all API Tokens
        /// </summary>
        /// <returns>An array of <see cref="APITokenMetric"/></returns>
        public APITokenMetric[] LoadAPITokenMetrics()
        {
            // A ValidUntil in year 9999 is turned into NULL, so tokens without a real expiry
            // report no date. User falls back to the last name when the full-name concatenation is
            // null.
            return Load("PLSTSApiTokenBase",
                @"Name, Enabled, CreationTime,(CASE WHEN (DATEPART(YEAR,ValidUntil) = 9999) THEN NULL ELSE ValidUntil END) as ValidUntil, ISNULL(User[FirstName + ' ' + LastName],User.LastName) as User",
                "1=1").AsEnumerable().Select(row =>
                {
                    var validUntil = row.Field<DateTime?>("ValidUntil");
                    // Valid needs Enabled = 1 and either no expiry or an expiry after UtcNow.
                    // Example: an enabled token valid until year 9999 gives ValidUntil null and
                    // Valid true; a disabled token is never valid, whatever its date.
                    return new APITokenMetric
                    {
                        Name = row.Field<string>("Name"),
                        CreationTime = row.Field<DateTime>("CreationTime"),
                        ValidUntil = row.Field<DateTime?>("ValidUntil"),
                        User = row.Field<string>("User"),
                        Valid = row.Field<int>("Enabled") == 1 && (!validUntil.HasValue || validUntil > DateTime.UtcNow),
                        CheckValid = true
                    };
                }).ToArray();
        }

        /// <summary>
        /// Raw Data for all Workflows
        /// </summary>
        /// <returns>And array of <see cref="WorkflowMetric"/></returns>
        public WorkflowMetric[] LoadWorkflowMetrics()
        {
            // Served from the 60-second TtlCache, so scrapes inside the window get the same array
            // instance without querying.
            return workflowMetricsCache.Get();
        }

        private WorkflowMetric[] LoadWorkflowMetricsUncached()
        {
            // One row per XAML component. Every figure is a correlated SUBQUERY over process
            // instances whose workflow ObjectID equals the component's (base), split by State as
            // the aliases name them: 4/7 queued, 5/0 running, 3 aborted, 1 suspended, 2 finished.
            // last_succesful_execution is the latest Start among state-2 instances, and
            // last_execution the latest Start in any state.
            return Load("PLSLXamlComponentClassBase",
                @"
T(PLSLComponentClassBase).Name as name,
1 as enable_failed_check,
1 as enable_interval_check,
SUBQUERY(
  PLSLProcessInstanceClassBase AS i,
  COUNT(all, i.*),
  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
  AND i.State IN (4, 7)
) AS queued,
SUBQUERY(
  PLSLProcessInstanceClassBase AS i,
  COUNT(all, i.*),
  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
  AND i.State IN (5, 0)
) AS running,
SUBQUERY(
  PLSLProcessInstanceClassBase AS i,
  COUNT(all, i.*),
  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
  AND i.State IN (3)
) AS aborted,
SUBQUERY(
  PLSLProcessInstanceClassBase AS i,
  COUNT(all, i.*),
  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
  AND i.State IN (1)
) AS suspended,
SUBQUERY(
  PLSLProcessInstanceClassBase AS i,
  COUNT(all, i.*),
  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
  AND i.State IN (2)
) AS finished,
SUBQUERY(
  PLSLProcessInstanceClassBase AS i,
  MAX(i.Start),
  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
  AND i.State = 2
) AS last_succesful_execution,
SUBQUERY(
  PLSLProcessInstanceClassBase AS i,
  MAX(i.Start),
  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
) AS last_execution,
(
  SUBQUERY(
    PLSLProcessInstanceClassBase AS i,
    SUM(DateDiff(second, i.Start, i.[End])),
  	i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
    AND i.Start IS NOT NULL
    AND i.[End]   IS NOT NULL
  )
  /
  ISNULL(
    SUBQUERY(
      PLSLProcessInstanceClassBase AS i,
      COUNT(all, i.*),
 	  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
      AND i.Start IS NOT NULL
      AND i.[End]   IS NOT NULL
    ),
    1
  )
) AS average_execution_time_seconds,
SUBQUERY(
  PLSLProcessInstanceClassBase AS i,
  MAX(DateDiff(second, i.Start, i.[End])),
  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
  AND i.Start IS NOT NULL
  AND i.[End]   IS NOT NULL
  AND i.[End] =
      SUBQUERY(
        PLSLProcessInstanceClassBase AS j,
        MAX(j.[End]),
 	 	j.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]
        AND j.Start IS NOT NULL
        AND j.[End]   IS NOT NULL
      )
) AS last_execution_time_seconds",
"1=1")
            .AsEnumerable()
            .Select(row =>
            {
                // average_execution_time_seconds divides the summed durations of instances that
                // have both Start and End by their count; for example, durations of 10, 20 and 31
                // seconds give 61 / 3. last_execution_time_seconds is the duration of the instance
                // whose End equals the latest End, with MAX settling ties.
                return new WorkflowMetric
                {
                    Name = row.Field<string>("name"),
                    EnabledFailedCheck = true,
                    EnableIntervalCheck = true,
                    Queued = row.Field<int>("queued"),
                    Running = row.Field<int>("running"),
                    Aborted = row.Field<int>("aborted"),
                    Suspended = row.Field<int>("suspended"),
                    Finished = row.Field<int>("finished"),
                    LastSuccesfulExecution = row.Field<DateTime?>("last_succesful_execution"),
                    LastExecution = row.Field<DateTime?>("last_execution"),
                    AverageExecutionTimeSeconds = row.Field<int?>("average_execution_time_seconds"),
                    LastExecutionTimeSeconds = row.Field<int?>("last_execution_time_seconds")
                };
            })
            .ToArray();
        }

        /// <summary>
        /// Raw Data for all SPS Configuration Items. The query takes several seconds on large SPS environments 
        /// depending on Database performance.
        /// </summary>
        /// <returns>An array of <see cref="ConfigurationItemMetric"/></returns>
        public ConfigurationItemMetric[] LoadConfigurationItemMetrics()
        {
            // Same 60-second coalescing as workflows; the uncached query can take seconds on large
            // databases.
            return configurationItemMetricsCache.Get();
        }

        private ConfigurationItemMetric[] LoadConfigurationItemMetricsUncached()
        {
            var metrics = new List<ConfigurationItemMetric>();
            // The raw SQL runs through DirectDbCommand rather than Load, so it counts every
            // SPSCommonClassBase row per TypeID. The LEFT JOIN keeps types without a
            // SchemaObjectType row, which then carry null DisplayName and Name. Rows come largest
            // count first.
            var metric = new DataSet();
            // COUNT+GROUP BY scan of the base classbase.
            var query = $@"
                SELECT 
                    b.TypeID,
                    COUNT(1) AS [Count],
                    t.DisplayName, t.Name
                FROM SPSCommonClassBase b
                LEFT JOIN SchemaObjectType t 
                    ON t.Id = b.TypeID
                GROUP BY 
                    b.TypeID, 
                    t.DisplayName,
	                t.Name
                ORDER BY 
                    [Count] DESC;";

            DirectDbCommand.FillDataSet(
                dbCommand => {
                    dbCommand.CommandText = query;
                    dbCommand.CommandType = CommandType.Text;
                },
                metric);

            // Count is read as int, which matches the SQL int type that COUNT(1) returns.
            foreach (DataRow row in metric.Tables[0].Rows)
            {
                metrics.Add(new ConfigurationItemMetric
                {
                    Count = row.Field<int>("Count"),
                    DisplayName = row.Field<string>("DisplayName"),
                    Name = row.Field<string>("Name"),
                });
            }

            return metrics.ToArray();
        }

        /// <summary>
        /// Instance info metric: install path, drive, environment type, instance URL,
        /// suite URL SSL health (from cached background probe), and suite URL SSL cert expiry.
        /// </summary>
        /// <returns>An <see cref="InstanceInfoMetric"/> with instance information</returns>
        public InstanceInfoMetric LoadInstanceInfoMetric()
        {
            // Each step below fails independently, so a registry or query error only leaves its
            // own fields unset or 'unknown'.
            var metric = new InstanceInfoMetric();

            // 1) Install path and drive from registry (Matrix42 Workplace Management uninstall key).
            try
            {
                // Opened read-only from the 32-bit registry view. A missing key or value leaves
                // InstallPath empty, so the default below applies.
                using (var uninstallKey = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Matrix42", false))
                {
                    if (uninstallKey != null)
                    {
                        var installLocation = uninstallKey.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(installLocation))
                        {
                            // Example: 'D:\Apps\WM\' becomes InstallPath 'D:/Apps/WM' and
                            // InstallDrive 'D'.
                            metric.InstallPath = installLocation.TrimEnd('\\', '/').Replace("\\", "/");
                            metric.InstallDrive = installLocation.Length >= 1
                                ? installLocation.Substring(0, 1).ToUpperInvariant()
                                : "unknown";
                        }
                    }
                }
            }
            catch
            {
                // Registry may not be accessible (e.g. different user context). Fall back to default.
            }

            // Also reached when the registry read threw, because the empty catch leaves
            // InstallPath unset.
            if (string.IsNullOrEmpty(metric.InstallPath))
            {
                // Default install location when the registry value is missing.
                metric.InstallPath = "C:/Program Files (x86)/Matrix42/Matrix42 Workplace Management";
                metric.InstallDrive = "C";
            }

            // 2) Instance URL and environment type (SPSAlertingConfiguration, SPSGlobalConfigurationClassBase).
            try
            {
                // Only the first row is used. With no rows InstanceUrl stays null, which the suite
                // health step then reports as 'skipped', just as it does for 'unknown'.
                var urlTable = Load("SPSAlertingConfiguration", "SuiteUuxUrl", "1=1");
                if (urlTable.Rows.Count > 0)
                {
                    metric.InstanceUrl = urlTable.Rows[0].Field<string>("SuiteUuxUrl") ?? "unknown";
                }
            }
            catch
            {
                metric.InstanceUrl = "unknown";
            }

            try
            {
                var envTable = Load("SPSGlobalConfigurationClassBase", "EnvironmentType.DisplayString as EnvironmentType", "1=1");
                if (envTable.Rows.Count > 0)
                {
                    var raw = envTable.Rows[0].Field<string>("EnvironmentType");
                    // A null from MetricsProvider.NormalizeEnvironmentType becomes 'unknown'; with
                    // no row at all, EnvironmentType stays unset.
                    metric.EnvironmentType = MetricsProvider.NormalizeEnvironmentType(raw) ?? "unknown";
                }
            }
            catch
            {
                metric.EnvironmentType = "unknown";
            }

            // 3) Suite URL SSL errors and cert expiry are probed in the background and returned from a cache.
            //    This keeps SSL diagnostics visible without a synchronous TLS probe on every metrics scrape.
            ApplyCachedSuiteUrlHealth(metric);

            return metric;
        }

        /// <summary>
        /// Reads the latest cached suite URL health (ssl_error + cert_expiry) without blocking on a network probe.
        /// Empty URL or <c>unknown</c> stays an immediate <c>skipped</c> result; while a probe is in flight we return
        /// the <see cref="SuiteUrlHealthPending"/> sentinel so dashboards can tell "probe in progress" apart from an
        /// immediately-known unhealthy result. The next scrape after probe completion returns the freshly computed
        /// classification.
        /// </summary>
        /// <param name="metric">Instance metric to populate (SslError, SuiteUrlSslCertExpiryTimestamp).</param>
        private void ApplyCachedSuiteUrlHealth(InstanceInfoMetric metric)
        {
            var url = metric?.InstanceUrl;

            // Empty or 'unknown' URLs are labelled 'skipped' without touching the cache, so no
            // probe is queued for them and the expiry stays unset.
            if (string.IsNullOrWhiteSpace(url) || url == "unknown")
            {
                metric.SuiteUrlSslError = "skipped";
                return;
            }

            // The URL is stored before Get so a refresh queued by this call probes it. Until the
            // first probe completes, every call receives the SuiteUrlHealthPending sentinel, which
            // has no expiry.
            suiteUrlForHealthProbe = url;
            var cached = suiteUrlHealthCache.Get(SuiteUrlHealthPending);
            // Fields are copied out; the cached object itself is shared by all scrapes.
            metric.SuiteUrlSslError = cached.SslError;
            metric.SuiteUrlSslCertExpiryTimestamp = cached.CertExpiry;
        }

        /// <summary>
        /// Probes TLS trust and certificate validity for an HTTPS suite URL (HTTP URLs are upgraded to HTTPS).
        /// A failing response still yields SSL policy diagnostics; <c>skipped</c>/<c>request_failed</c> indicate
        /// the URL is unusable or unreachable rather than a TLS issue.
        /// </summary>
        /// <param name="url">Instance URL from SPSAlertingConfiguration.</param>
        /// <returns>SSL error label and optional NotAfter timestamp for the server certificate.</returns>
        private SuiteUrlHealthResult ProbeSuiteUrlHealth(string url)
        {
            // 'unknown' is only the starting label; every path below overwrites it or returns it
            // deliberately.
            var result = new SuiteUrlHealthResult { SslError = "unknown" };
            // An empty or 'unknown' URL, or one that is not an absolute http/https URI (such as a
            // relative path or an ftp scheme), is labelled 'skipped' with no network call.
            if (string.IsNullOrWhiteSpace(url) || url == "unknown")
            {
                result.SslError = "skipped";
                return result;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) && !uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)))
            {
                result.SslError = "skipped";
                return result;
            }

            // HTTP suite URLs: upgrade to HTTPS and probe port 443 so SSL/cert state is always reported.
            var shouldUpgrade = uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase);
            if (shouldUpgrade)
            {
                // Example: an http URL on port 80 becomes https on 443 with the same host and
                // path. Any other explicit port, such as 8080, is kept and only the scheme
                // changes.
                var builder = new UriBuilder(uri)
                {
                    Scheme = Uri.UriSchemeHttps
                };

                if (builder.Port == 80)
                {
                    builder.Port = 443;
                }

                uri = builder.Uri;
            }

            // The callback writes these on the thread doing the handshake, and they are read after
            // GetResponse returns or throws. capturedErrors is null exactly when no callback ran.
            RemoteCertificateValidationCallback originalCallback = null;
            SslPolicyErrors? capturedErrors = null;
            var callbackInvoked = false;
            DateTime? capturedExpiry = null;
            lock (SuiteUrlHealthCheckLock)
            {
                // The previous global callback is saved and restored in finally, so the probe's
                // callback is only installed while this lock is held.
                originalCallback = ServicePointManager.ServerCertificateValidationCallback;
                try
                {
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        capturedErrors = sslPolicyErrors;
                        if (certificate != null)
                        {
                            try
                            {
                                // X509Certificate2 wraps the handshake certificate to read
                                // NotAfter, which .NET reports in local time.
                                capturedExpiry = new X509Certificate2(certificate).NotAfter;
                            }
                            catch
                            {
                                // Unable to parse certificate, keep expiry unavailable.
                            }
                        }
                        // Returning false on any policy error makes GetResponse throw. The errors
                        // and expiry are already captured by then, so a bad certificate is still
                        // classified below instead of being reported as request_failed.
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };

                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Method = "GET";
                    request.Timeout = SuiteUrlRequestTimeoutMs;
                    request.ReadWriteTimeout = SuiteUrlRequestTimeoutMs;
                    // Redirects are not followed, so the certificate checked belongs to the suite
                    // host itself rather than to a redirect target.
                    request.AllowAutoRedirect = false;
                    // A fresh connection group per probe keeps the request off pooled connections,
                    // so a new TLS handshake, and with it the callback, happens on every probe.
                    request.ConnectionGroupName = $"SuiteUrlHealthCheck-{Guid.NewGuid():N}";
                    request.UserAgent = "Evbetix-Metrics/1.0";

                    // Reading a single byte shows the response body can be read. callbackInvoked
                    // is only set after that succeeds, so it marks 'response received'.
                    using (var response = request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            stream.ReadByte();
                        }
                        callbackInvoked = true;
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts, name-resolution failures, rejected certificates and HTTP error
                    // statuses all end here as exceptions. The label is then decided by whether
                    // the callback ran.
                    logger.Debug("Suite URL health check failed.", ex);
                }
                finally
                {
                    ServicePointManager.ServerCertificateValidationCallback = originalCallback;
                }
            }

            // No callback ran: a response that arrived without a handshake gives 'unknown', and no
            // response at all gives 'request_failed'. Neither outcome carries an expiry.
            if (capturedErrors == null)
            {
                result.SslError = callbackInvoked ? "unknown" : "request_failed";
                if (callbackInvoked)
                {
                    logger.Debug("Suite URL health check: response received but no SSL errors captured (URL may be HTTP or TLS callback not invoked). InstanceUrl=" + url);
                }
                return result;
            }

            var errors = capturedErrors.Value;
            // Example: RemoteCertificateChainErrors alone gives SslError 'chain', with CertExpiry
            // still taken from the certificate.
            result.CertExpiry = capturedExpiry;
            result.SslError = FormatSslPolicyErrors(errors);
            if (errors != SslPolicyErrors.None)
            {
                logger.Debug($"Suite URL SSL errors: {result.SslError}. InstanceUrl={url}");
            }
            return result;
        }

        /// <summary>
        /// Maps SSL policy flags to a comma-separated label: none, chain, not_available, name_mismatch.
        /// </summary>
        /// <param name="err">Validation errors from the TLS callback.</param>
        /// <returns>Prometheus-friendly label value.</returns>
        private static string FormatSslPolicyErrors(SslPolicyErrors err)
        {
            // Example: RemoteCertificateChainErrors combined with RemoteCertificateNameMismatch
            // gives 'chain,name_mismatch'. Parts always appear in the fixed order chain,
            // not_available, name_mismatch.
            if (err == SslPolicyErrors.None)
            {
                return "none";
            }

            var parts = new List<string>();
            if ((err & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                parts.Add("chain");
            }
            if ((err & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                parts.Add("not_available");
            }
            if ((err & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                parts.Add("name_mismatch");
            }

            // The 'none' fallback covers a non-zero value that has none of the three known flags
            // set.
            return parts.Count > 0 ? string.Join(",", parts) : "none";
        }

        /// <summary>
        /// Best-effort SQL Server instance and database metrics. Reads sys.dm_os_performance_counters,
        /// sys.dm_exec_sessions, sys.dm_os_waiting_tasks, sys.dm_io_virtual_file_stats on the SPS database.
        /// Logs and returns an empty result if a query fails; does not block the rest of the metrics endpoint.
        /// </summary>
        /// <returns>SQL Server instance and database aggregate metrics.</returns>
        public SqlServerMetric LoadSqlServerMetrics()
        {
            // The four sections fill separate fields of this one object, so a skipped or failed
            // section only leaves its own fields at their defaults.
            var result = new SqlServerMetric();

            // Instance/database core counters, each part in its own try/catch so that a missing
            // permission does not block the other queries.
            if (!IsPermissionSkipped(SkipKeySqlServerInstanceCore))
            {
                // One round trip returns all five values. The hit ratio needs both the counter and
                // its base, because the DMV stores the ratio as a raw pair.
                const string queryCore = @"
                    SELECT
                        (SELECT COUNT(*) FROM sys.dm_exec_connections) AS connection_count,
                        (SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE is_user_process = 1) AS user_session_count,
                        (SELECT cntr_value FROM sys.dm_os_performance_counters WHERE object_name LIKE '%Buffer Manager%' AND counter_name = N'Page life expectancy') AS page_life_expectancy,
                        (SELECT cntr_value FROM sys.dm_os_performance_counters WHERE object_name LIKE '%Buffer Manager%' AND counter_name = N'Buffer cache hit ratio') AS buffer_cache_hit_ratio,
                        (SELECT cntr_value FROM sys.dm_os_performance_counters WHERE object_name LIKE '%Buffer Manager%' AND counter_name = N'Buffer cache hit ratio base') AS buffer_cache_hit_ratio_base;";

                try
                {
                    var coreData = new DataSet();
                    DirectDbCommand.FillDataSet(
                        dbCommand =>
                        {
                            dbCommand.CommandText = queryCore;
                            dbCommand.CommandType = CommandType.Text;
                        },
                        coreData);

                    if (coreData.Tables.Count > 0 && coreData.Tables[0].Rows.Count > 0)
                    {
                        DataRow row = coreData.Tables[0].Rows[0];
                        // The COUNT columns are SQL int and are read as int. The connection count
                        // is instance-wide and unfiltered, while sessions count user processes
                        // only.
                        result.ConnectionCount = row.Field<int>("connection_count");
                        result.UserSessionCount = row.Field<int>("user_session_count");
                        long? ple = row.Field<long?>("page_life_expectancy");
                        if (ple.HasValue) result.PageLifeExpectancySeconds = ple.Value;
                        long? hits = row.Field<long?>("buffer_cache_hit_ratio");
                        long? basev = row.Field<long?>("buffer_cache_hit_ratio_base");
                        // Example: hits 9,500 over base 10,000 give 95.0. A zero or missing base
                        // leaves the ratio unset instead of dividing by zero.
                        if (hits.HasValue && basev.HasValue && basev.Value > 0)
                        {
                            result.BufferCacheHitRatio = (double)hits.Value * 100.0 / basev.Value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only permission-style failures add the skip key. Other errors are just
                    // logged at Debug, and the section runs again on the next scrape.
                    if (IsPermissionStyleFailure(ex)) SetPermissionSkipped(SkipKeySqlServerInstanceCore);
                    logger.Debug("Failed to load SQL Server instance metrics (core).", ex);
                }
            }

            // Waiting tasks (sys.dm_os_waiting_tasks).
            if (!IsPermissionSkipped(SkipKeySqlServerInstanceWaiting))
            {
                // Counts every row of sys.dm_os_waiting_tasks across the instance, with no filter.
                const string queryWaiting = @"SELECT COUNT(*) AS waiting_tasks_count FROM sys.dm_os_waiting_tasks;";
                try
                {
                    var waitingData = new DataSet();
                    DirectDbCommand.FillDataSet(
                        dbCommand =>
                        {
                            dbCommand.CommandText = queryWaiting;
                            dbCommand.CommandType = CommandType.Text;
                        },
                        waitingData);

                    if (waitingData.Tables.Count > 0 && waitingData.Tables[0].Rows.Count > 0)
                    {
                        var value = waitingData.Tables[0].Rows[0].Field<int?>("waiting_tasks_count");
                        if (value.HasValue) result.WaitingTasksCount = value.Value;
                    }
                }
                catch (Exception ex)
                {
                    // Same rule as the core section: only a permission-style failure stops this
                    // query for later scrapes.
                    if (IsPermissionStyleFailure(ex)) SetPermissionSkipped(SkipKeySqlServerInstanceWaiting);
                    logger.Debug("Failed to load SQL Server instance metrics (waiting tasks).", ex);
                }
            }

            // IO per database: bytes read/written cumulative (sys.dm_io_virtual_file_stats).
            if (!IsPermissionSkipped(SkipKeySqlServerInstanceIo))
            {
                // Passing NULL for both arguments covers every file of every database, so these
                // are instance-wide cumulative byte totals. ISNULL turns an empty result into 0.
                const string queryIo = @"
                    SELECT
                        (SELECT ISNULL(SUM(num_of_bytes_read), 0) FROM sys.dm_io_virtual_file_stats(NULL, NULL)) AS database_read_bytes_total,
                        (SELECT ISNULL(SUM(num_of_bytes_written), 0) FROM sys.dm_io_virtual_file_stats(NULL, NULL)) AS database_write_bytes_total;";

                try
                {
                    var ioData = new DataSet();
                    DirectDbCommand.FillDataSet(
                        dbCommand =>
                        {
                            dbCommand.CommandText = queryIo;
                            dbCommand.CommandType = CommandType.Text;
                        },
                        ioData);

                    if (ioData.Tables.Count > 0 && ioData.Tables[0].Rows.Count > 0)
                    {
                        DataRow row = ioData.Tables[0].Rows[0];
                        long? readTotal = row.Field<long?>("database_read_bytes_total");
                        long? writeTotal = row.Field<long?>("database_write_bytes_total");
                        if (readTotal.HasValue) result.DatabaseReadBytesTotal = readTotal.Value;
                        if (writeTotal.HasValue) result.DatabaseWriteBytesTotal = writeTotal.Value;
                    }
                }
                catch (Exception ex)
                {
                    if (IsPermissionStyleFailure(ex)) SetPermissionSkipped(SkipKeySqlServerInstanceIo);
                    logger.Debug("Failed to load SQL Server instance metrics (IO).", ex);
                }
            }

            // Instance CPU percent (raw counter / 10 = percent) - sys.dm_os_performance_counters.
            if (!IsPermissionSkipped(SkipKeySqlServerInstanceCpu))
            {
                // Reads the 'CPU usage %' counter of the default resource pool only.
                const string queryCpu = @"SELECT cntr_value AS processor_time_pct_raw FROM sys.dm_os_performance_counters WHERE object_name LIKE '%Resource Pool Stats%' AND counter_name = N'CPU usage %' AND instance_name = N'default';";
                try
                {
                    var cpuData = new DataSet();
                    DirectDbCommand.FillDataSet(
                        dbCommand =>
                        {
                            dbCommand.CommandText = queryCpu;
                            dbCommand.CommandType = CommandType.Text;
                        },
                        cpuData);

                    if (cpuData.Tables.Count > 0 && cpuData.Tables[0].Rows.Count > 0)
                    {
                        var raw = cpuData.Tables[0].Rows[0].Field<long?>("processor_time_pct_raw");
                        // Example: a raw value of 437 gives 43.7. When no counter row exists,
                        // ProcessorTimePct stays unset.
                        if (raw.HasValue) result.ProcessorTimePct = (float)(raw.Value / 10.0);
                    }
                }
                catch (Exception ex)
                {
                    if (IsPermissionStyleFailure(ex)) SetPermissionSkipped(SkipKeySqlServerInstanceCpu);
                    logger.Debug("Failed to load SQL Server instance metrics (CPU).", ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Per-database SQL Server metrics: current database + history database when configured.
        /// Level 1: VIEW DATABASE STATE (db size, sessions, requests, locks). Level 2: msdb backup ages (optional, wrapped).
        /// </summary>
        /// <returns>Array of metric rows per database and metric name.</returns>
        public SqlServerDatabaseMetricRow[] LoadSqlServerDatabaseMetrics()
        {
            // Rows from every source go into one list: current database Level 1, then Level 2,
            // then both levels for the history database. Each source has its own skip key and
            // failure handling.
            var rows = new List<SqlServerDatabaseMetricRow>();
            if (!IsPermissionSkipped(SkipKeySqlServerDbLevel1))
            {
                try
                {
                    var level1Data = new DataSet();
                    DirectDbCommand.FillDataSet(
                        dbCommand =>
                        {
                            // Runs on DirectDbCommand's connection, so DB_NAME() in the query
                            // names that connection's database. Sizes come from
                            // sys.database_files.size in 8 KB pages times 8192; for example, 1,280
                            // pages give 10,485,760 bytes. Type 0 counts data files and type 1 log
                            // files.
                            dbCommand.CommandText = SqlServerDatabaseMetricsLevel1;
                            dbCommand.CommandType = CommandType.Text;
                        },
                        level1Data);

                    if (level1Data.Tables.Count > 0)
                    {
                        foreach (DataRow row in level1Data.Tables[0].Rows)
                        {
                            rows.Add(new SqlServerDatabaseMetricRow
                            {
                                MetricName = row.Field<string>("metric"),
                                DatabaseName = row.Field<string>("db_name"),
                                Label2 = row["label2"] == DBNull.Value || row["label2"] == null ? null : row.Field<string>("label2"),
                                Value = row.Field<long>("value")
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (IsPermissionStyleFailure(ex)) SetPermissionSkipped(SkipKeySqlServerDbLevel1);
                    logger.Debug("Failed to load SQL Server database metrics (Level 1 - VIEW DATABASE STATE).", ex);
                }
            }

            // Level 2: Backup ages from msdb (needs msdb access), own try so Level 1 metrics are not dropped
            if (!IsPermissionSkipped(SkipKeySqlServerDbLevel2))
            {
                // Needs read access to msdb.dbo.backupset. A denial here leaves the Level 1 rows
                // already collected in place.
                try
                {
                    var level2Data = new DataSet();
                    DirectDbCommand.FillDataSet(
                        dbCommand =>
                        {
                            dbCommand.CommandText = SqlServerDatabaseMetricsLevel2;
                            dbCommand.CommandType = CommandType.Text;
                        },
                        level2Data);

                    if (level2Data.Tables.Count > 0)
                    {
                        foreach (DataRow row in level2Data.Tables[0].Rows)
                        {
                            rows.Add(new SqlServerDatabaseMetricRow
                            {
                                MetricName = row.Field<string>("metric"),
                                DatabaseName = row.Field<string>("db_name"),
                                Label2 = row["label2"] == DBNull.Value || row["label2"] == null ? null : row.Field<string>("label2"),
                                Value = row.Field<long>("value")
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (IsPermissionStyleFailure(ex)) SetPermissionSkipped(SkipKeySqlServerDbLevel2);
                    logger.Debug("Failed to load SQL Server database metrics (Level 2 - msdb backup ages). Skipping backup metrics.", ex);
                }
            }

            // Additional history database from SPS config (update4u.SPS.History-databaseConnectString)
            var historyConnectionString = GetHistoryDatabaseConnectionString();
            // History metrics only run when a connection string is configured and the history key
            // is not skipped. One key covers both history levels.
            if (!string.IsNullOrWhiteSpace(historyConnectionString) && !IsPermissionSkipped(SkipKeySqlServerDbHistory))
            {
                RunDatabaseMetricsOnConnection(historyConnectionString, rows);
            }

            return rows.ToArray();
        }

        private string GetHistoryDatabaseConnectionString()
        {
            try
            {
                // Both casings of the type name are tried. With throwOnError false, an
                // unresolvable name simply returns null, so a missing config assembly means no
                // history metrics and no error.
                var configProviderType = Type.GetType("Update4u.SPS.Config.Provider, update4u.SPS.Config", false)
                    ?? Type.GetType("update4u.SPS.Config.Provider, update4u.SPS.Config", false);
                if (configProviderType == null)
                {
                    return null;
                }

                var settingsProp = configProviderType.GetProperty("Settings", BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);
                if (settingsProp == null)
                {
                    return null;
                }

                // A static Settings property is read with a null target. An instance Settings is
                // read from the static Instance property; if that property is absent, the null
                // target makes GetValue throw, and the catch turns this into null.
                object instance = null;
                if (!settingsProp.GetGetMethod().IsStatic)
                {
                    var instanceProp = configProviderType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                    if (instanceProp != null)
                    {
                        instance = instanceProp.GetValue(null);
                    }
                }

                var settings = settingsProp.GetValue(instance);
                if (settings == null)
                {
                    return null;
                }

                // The settings object is read through its string indexer, found by its compiled
                // name get_Item. A null or non-string result comes back as null.
                var indexerGet = settings.GetType().GetMethod("get_Item", new[] { typeof(string) });
                if (indexerGet == null)
                {
                    return null;
                }

                return indexerGet.Invoke(settings, new object[] { HistoryDatabaseConnectionStringKey }) as string;
            }
            catch (Exception ex)
            {
                logger.Debug("Failed to get history database connection string for metrics.", ex);
                return null;
            }
        }

        private void RunDatabaseMetricsOnConnection(string connectionString, List<SqlServerDatabaseMetricRow> rows)
        {
            try
            {
                // A separate SqlConnection is opened from the configured string. The same Level 1
                // and Level 2 text runs on it, so DB_NAME() now names the history connection's
                // database.
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var cmd = new SqlCommand(SqlServerDatabaseMetricsLevel1, connection))
                    {
                        // Allows each query up to 30 seconds; the connection open is governed by
                        // the connection string instead.
                        cmd.CommandTimeout = 30;
                        using (var reader = cmd.ExecuteReader())
                        {
                            var dt = new DataTable();
                            // DataTable.Load pulls every row and column from the reader before the
                            // rows are mapped.
                            dt.Load(reader);
                            foreach (DataRow row in dt.Rows)
                            {
                                rows.Add(new SqlServerDatabaseMetricRow
                                {
                                    MetricName = row.Field<string>("metric"),
                                    DatabaseName = row.Field<string>("db_name"),
                                    Label2 = row["label2"] == DBNull.Value || row["label2"] == null ? null : row.Field<string>("label2"),
                                    Value = row.Field<long>("value")
                                });
                            }
                        }
                    }

                    // This inner try keeps the history Level 1 rows already added if the msdb
                    // query fails. Failures while opening the connection or running Level 1 reach
                    // the outer catch and skip Level 2 as well.
                    try
                    {
                        using (var cmd2 = new SqlCommand(SqlServerDatabaseMetricsLevel2, connection))
                        {
                            cmd2.CommandTimeout = 30;
                            using (var reader2 = cmd2.ExecuteReader())
                            {
                                var dt = new DataTable();
                                dt.Load(reader2);
                                foreach (DataRow row in dt.Rows)
                                {
                                    rows.Add(new SqlServerDatabaseMetricRow
                                    {
                                        MetricName = row.Field<string>("metric"),
                                        DatabaseName = row.Field<string>("db_name"),
                                        Label2 = row["label2"] == DBNull.Value || row["label2"] == null ? null : row.Field<string>("label2"),
                                        Value = row.Field<long>("value")
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Uses the same history key as the outer catch, so a permission denial on
                        // msdb alone stops all history metrics, Level 1 included, on later
                        // scrapes.
                        if (IsPermissionStyleFailure(ex)) SetPermissionSkipped(SkipKeySqlServerDbHistory);
                        logger.Debug("Failed to load SQL Server database metrics (Level 2 - msdb) for history database. Skipping backup metrics.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsPermissionStyleFailure(ex)) SetPermissionSkipped(SkipKeySqlServerDbHistory);
                logger.Debug("Failed to load SQL Server database metrics for history database.", ex);
            }
        }

        // Level 1: VIEW DATABASE STATE for current database. Uses sys.database_files (size), sys.dm_exec_sessions, sys.dm_exec_requests, sys.dm_tran_locks.
        private const string SqlServerDatabaseMetricsLevel1 = @"
WITH metrics AS (
    SELECT 'db_size_bytes' COLLATE DATABASE_DEFAULT AS metric, DB_NAME() COLLATE DATABASE_DEFAULT AS label1, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT AS label2, SUM(CAST(size AS bigint)) * 8192 AS value FROM sys.database_files
    UNION ALL
    SELECT 'db_data_size_bytes' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, ISNULL(SUM(CAST(size AS bigint)), 0) * 8192 FROM sys.database_files WHERE type = 0
    UNION ALL
    SELECT 'db_log_size_bytes' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, ISNULL(SUM(CAST(size AS bigint)), 0) * 8192 FROM sys.database_files WHERE type = 1
    UNION ALL
    SELECT 'recovery_model' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, d.recovery_model_desc COLLATE DATABASE_DEFAULT, 1 FROM sys.databases d WHERE d.database_id = DB_ID()
    UNION ALL
    SELECT 'sessions_total' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(COUNT(*) AS bigint) FROM sys.dm_exec_sessions WHERE database_id = DB_ID()
    UNION ALL
    SELECT 'requests_active' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(COUNT(*) AS bigint) FROM sys.dm_exec_requests WHERE database_id = DB_ID() AND status = 'running'
    UNION ALL
    SELECT 'requests_waiting' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(COUNT(*) AS bigint) FROM sys.dm_exec_requests WHERE database_id = DB_ID() AND status IN ('suspended', 'runnable')
    UNION ALL
    SELECT 'requests_blocked' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(COUNT(*) AS bigint) FROM sys.dm_exec_requests WHERE database_id = DB_ID() AND blocking_session_id <> 0
    UNION ALL
    SELECT 'locks_total' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(COUNT(*) AS bigint) FROM sys.dm_tran_locks WHERE resource_database_id = DB_ID()
    UNION ALL
    SELECT 'max_request_duration_seconds' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(ISNULL(MAX(DATEDIFF(SECOND, start_time, GETDATE())), 0) AS bigint) FROM sys.dm_exec_requests WHERE database_id = DB_ID() AND start_time IS NOT NULL
)
SELECT metric, label1 AS db_name, label2, value FROM metrics;";

        // Level 2: Backup ages from msdb. Optional - run separately so Level 1 success is not rolled back.
        private const string SqlServerDatabaseMetricsLevel2 = @"
WITH metrics AS (
    SELECT 'last_full_backup_age_seconds' COLLATE DATABASE_DEFAULT AS metric, DB_NAME() COLLATE DATABASE_DEFAULT AS label1, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT AS label2, CAST(ISNULL(DATEDIFF(SECOND, MAX(b.backup_finish_date), GETDATE()), 2147483647) AS bigint) AS value FROM msdb.dbo.backupset b WHERE b.database_name = DB_NAME() AND b.type = 'D'
    UNION ALL
    SELECT 'last_diff_backup_age_seconds' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(ISNULL(DATEDIFF(SECOND, MAX(b.backup_finish_date), GETDATE()), 2147483647) AS bigint) FROM msdb.dbo.backupset b WHERE b.database_name = DB_NAME() AND b.type = 'I'
    UNION ALL
    SELECT 'last_log_backup_age_seconds' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(ISNULL(DATEDIFF(SECOND, MAX(b.backup_finish_date), GETDATE()), 2147483647) AS bigint) FROM msdb.dbo.backupset b WHERE b.database_name = DB_NAME() AND b.type = 'L'
)
SELECT metric, label1 AS db_name, label2, value FROM metrics;";

        /// <summary>
        /// Skip keys for LoadSqlServerDatabaseMetrics. They share PermissionSkipKeys with the
        /// instance keys, so all keys must stay distinct when compared case-insensitively.
        /// </summary>
        private const string SkipKeySqlServerDbLevel1 = "sqlserver_db_level1";
        private const string SkipKeySqlServerDbLevel2 = "sqlserver_db_level2";
        private const string SkipKeySqlServerDbHistory = "sqlserver_db_history";
        /// <summary>
        /// Setting name passed to the config provider's string indexer in
        /// GetHistoryDatabaseConnectionString.
        /// </summary>
        private const string HistoryDatabaseConnectionStringKey = "update4u.SPS.History-databaseConnectString";
    }
}
