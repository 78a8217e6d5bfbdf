using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Data.SqlClient;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
using Matrix42.Auth.Contracts.Authorization;
using Matrix42.Logging.Contracts;
using Matrix42.Hosting.Contracts;
using Matrix42.Common.Collections;
using System.Reflection;
using System.Net;
using Matrix42.Auth.STS.Cache;
using Matrix42.Auth.Contracts.Cache;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using update4u.SPS.DataLayer.Command;
using System.Net.Security;
using update4u.SPS.DataLayer;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring
{
    public class MetricsDataRepository : IMetricsDataRepository
    {
        private readonly IDependencyResolver dependencyResolver;
        private readonly ILog logger;
        private const int SuiteUrlRequestTimeoutMs = 10000;

        private static readonly object PermissionSkipLock = new object();
        private static readonly HashSet<string> PermissionSkipKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Skip keys for the SQL Server instance query areas.</summary>
        private const string CooldownKeySqlServerInstanceCore = "sqlserver_instance_core";
        private const string CooldownKeySqlServerInstanceWaiting = "sqlserver_instance_waiting_tasks";
        private const string CooldownKeySqlServerInstanceIo = "sqlserver_instance_io";
        private const string CooldownKeySqlServerInstanceCpu = "sqlserver_instance_cpu";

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

        private const string SqlServerDatabaseMetricsLevel2 = @"
WITH metrics AS (
    SELECT 'last_full_backup_age_seconds' COLLATE DATABASE_DEFAULT AS metric, DB_NAME() COLLATE DATABASE_DEFAULT AS label1, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT AS label2, CAST(ISNULL(DATEDIFF(SECOND, MAX(b.backup_finish_date), GETDATE()), 2147483647) AS bigint) AS value FROM msdb.dbo.backupset b WHERE b.database_name = DB_NAME() AND b.type = 'D'
    UNION ALL
    SELECT 'last_diff_backup_age_seconds' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(ISNULL(DATEDIFF(SECOND, MAX(b.backup_finish_date), GETDATE()), 2147483647) AS bigint) FROM msdb.dbo.backupset b WHERE b.database_name = DB_NAME() AND b.type = 'I'
    UNION ALL
    SELECT 'last_log_backup_age_seconds' COLLATE DATABASE_DEFAULT, DB_NAME() COLLATE DATABASE_DEFAULT, CAST(NULL AS nvarchar(128)) COLLATE DATABASE_DEFAULT, CAST(ISNULL(DATEDIFF(SECOND, MAX(b.backup_finish_date), GETDATE()), 2147483647) AS bigint) FROM msdb.dbo.backupset b WHERE b.database_name = DB_NAME() AND b.type = 'L'
)
SELECT metric, label1 AS db_name, label2, value FROM metrics;";

        private const string CooldownKeySqlServerDbLevel1 = "sqlserver_db_level1";
        private const string CooldownKeySqlServerDbLevel2 = "sqlserver_db_level2";
        private const string CooldownKeySqlServerDbHistory = "sqlserver_db_history";
        private const string HistoryDatabaseConnectionStringKey = "update4u.SPS.History-databaseConnectString";

        /// <summary>True when the exception indicates missing permission (e.g. SQL 229, 297, 500). Then that key is skipped from then on.</summary>
        private static bool IsPermissionStyleFailure(Exception ex)
        {
            if (ex == null) return false;
            var sqlEx = ex as System.Data.SqlClient.SqlException;
            if (sqlEx != null)
            {
                foreach (System.Data.SqlClient.SqlError err in sqlEx.Errors)
                {
                    if (err.Number == 229 || err.Number == 230 || err.Number == 297 || err.Number == 500)
                        return true;
                }
            }
            var msg = (ex.Message ?? string.Empty) + " " + (ex.InnerException?.Message ?? string.Empty);
            return msg.IndexOf("permission", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsPermissionSkipped(string key)
        {
            lock (PermissionSkipLock)
            {
                return PermissionSkipKeys.Contains(key);
            }
        }

        private static void SetPermissionSkipped(string key)
        {
            lock (PermissionSkipLock)
            {
                PermissionSkipKeys.Add(key);
            }
        }

        public MetricsDataRepository(IDependencyResolver dependencyResolver, ILog logger)
        {
            this.dependencyResolver = dependencyResolver;
            this.logger = logger;
        }

        private DataTable Load(string className, string columns, string filter)
        {
            FragmentRequestBase request = new FragmentRequestBase(SPSDataEngineSchemaReader.ClassGetIDFromName(className), ColumnSelectOption.Export, columns)
            {
                IsSecured = update4u.SPS.DataLayer.Security.IsSecured.NotSecured,
                Where = filter
            };

            request.Load();
            return request.DataSet.Tables[0];
        }

        public GDIEMetric[] LoadGDIEMetrics()
        {
            return
                this
                    .Load(
                        "GDIEImportClassBase",
                        "Name, LastResult,LastResult.DisplayString as LastResult_Name, LastAccessed as LastRun",
                        "1=1")
                    .AsEnumerable()
                    .Select(row => new GDIEMetric()
                    {
                        Name = row.Field<string>("Name"),
                        LastResult = row.Field<int?>("LastResult"),
                        LastResultName = row.Field<string>("LastResult_Name"),
                        LastRun = row.Field<DateTime?>("LastRun")
                    })
                    .ToArray();
        }

        public WorkerMetric[] LoadWorkerMetrics()
        {
            var statuses = this.Load("PLSLWorkerPickupStatus", "Value, DisplayString", "1=1").AsEnumerable().ToDictionary(row => row.Field<int>("Value"), row => row.Field<string>("DisplayString"));

            return
                this
                    .Load(
                        "PLSLWorkerClassBase",
                        "ComputerName, State,State.DisplayString as State_Name, TokenExpirationDate, LastUpdatedDate, ComputerAlias, Trusted, IsLocal, IsDefault, \r\nProductionDBConnection.DisplayString as ProductionDBConnection_Name, ProductionDBConnection, \r\nWFInstanceDBConnection.DisplayString as WFInstanceDBConnection_Name, WFInstanceDBConnection, \r\nWFMonitoringDBConnection.DisplayString as WFMonitoringDBConnection_Name, WFMonitoringDBConnection, \r\nApplicationsState",
                        "1=1")
                    .AsEnumerable()
                    .Select(row =>
                    {
                        var state = row.Field<int>("State");
                        var alias = row.Field<string>("ComputerAlias");

                        var tokenExp = row.Field<DateTime?>("TokenExpirationDate");

                        bool running = false;
                        if (state == 8 || // state online
                            state == 1 || // state draining
                            state == 2) // state paused
                        {
                            // check if token is valid
                            if (!tokenExp.HasValue || // no expire date means it is not yet validated, let's trust and return true since soon it will be updated
                                tokenExp > DateTime.UtcNow)
                            {
                                running = true;
                            }
                        }

                        // app status
                        var workerAppStatus = new List<WorkerAppStatusMetric>();

                        // database connection status
                        var workerDbConnectionStatus = new List<WorkerDatabaseConnectionMetric>();
                        foreach (var dbType in new[]{ "Production", "WFInstance", "WFMonitoring" })
                        {
                            workerDbConnectionStatus.Add(new WorkerDatabaseConnectionMetric()
                            {
                                Name = dbType,
                                State = row.Field<int>(dbType + "DBConnection"),
                                StateName = row.Field<string>(dbType + "DBConnection_Name"),
                                Worker = alias,
                            });
                        }


                        // ApplicationsState
                        var statesStr = row.Field<string>("ApplicationsState");
                        var states = JArray.Parse(statesStr);

                        foreach (JObject item in states)
                        {
                            var o = new WorkerAppStatusMetric
                            {
                                Name = item["Application"].ToString(),
                                StatusMessage = item["StatusMessage"]?.ToString(),
                                Status = item["Status"].Value<int>(),
                                LastUpdated = item["LastUpdated"].Value<DateTime?>(),
                                Worker = alias,
                            };

                            if (statuses.ContainsKey(o.Status))
                            {
                                o.StatusName = statuses[o.Status];
                            }
                            else
                            {
                                o.StatusName = "Unknown";
                            }

                            workerAppStatus.Add(o);
                        }

                        return new WorkerMetric()
                        {
                            Running = running,
                            ComputerName = row.Field<string>("ComputerName"),
                            Name = alias,
                            State = state,
                            StateName = row.Field<string>("State_Name"),
                            TokenExpirationDate = tokenExp,
                            LastUpdatedDate = row.Field<DateTime?>("LastUpdatedDate"),
                            Trusted = row.Field<int>("Trusted") == 1,
                            IsLocal = row.Field<int>("IsLocal") == 1,
                            IsDefault = row.Field<int>("IsDefault") == 1,
                            WorkerAppStatus = workerAppStatus.ToArray(),
                            WorkerDatabaseConnections = workerDbConnectionStatus.ToArray()
                        };
                    })
                    .ToArray();
        }

        public ExtensionMetric[] LoadExtensionMetrics()
        {
            var installedExtensions = this
                .Load(
                    "PDRConfigurationPackageClassBase",
                    "Name, InstalledDate,\r\nVendor, Version, LastUpdatedDate, \r\nISNULL(UpdatedBy[FirstName + ' ' + LastName],UpdatedBy.LastName) as UpdatedBy,\r\n(CASE WHEN(RequiredLicenses is NULL) THEN 1 else LicensingStatus END ) as LicensingStatus\r\n",
                    "1=1"
                );

            // Check if the EVBETIXProductClassBase table exists before trying to load it
            if (SPSDataEngineSchemaReader.ClassExists("EVBETIXProductClassBase"))
            {
                // Load DataTable for EVBETIXProductClassBase
                var evbetixProducts = this
                    .Load(
                        "EVBETIXProductClassBase",
                        "Name, Licensed",
                        "1=1"
                    )
                    .AsEnumerable();

                foreach (DataRow row in installedExtensions.Rows)
                {
                    var matchingRow = evbetixProducts
                        .FirstOrDefault(p => object.Equals(p["Name"], row["Name"]));

                    if (matchingRow != null)
                    {
                        row["LicensingStatus"] = matchingRow["Licensed"];
                    }
                }
            }

            return
                installedExtensions
                    .AsEnumerable()
                    .Select(row => new ExtensionMetric()
                    {
                        Name = row.Field<string>("Name"),
                        InstalledDate = row.Field<DateTime>("InstalledDate"),
                        Vendor = row.Field<string>("Vendor"),
                        Version = row.Field<string>("Version"),
                        LastUpdatedDate = row.Field<DateTime?>("LastUpdatedDate"),
                        UpdatedBy = row.Field<string>("UpdatedBy"),
                        LicensingStatus = row.Field<int>("LicensingStatus") == 1,
                    })
                    .ToArray();
        }

        public StatisticsMetric LoadStatisticMetrics()
        {
            var data = this
                .Load(
                    "SchemaVersion",
                    "\r\n" +
                    "SUBQUERY(SPSEmailClassBase as e, COUNT(all,1), e.Status <> 3003 AND e.Sent = 0) as pending_email,\r\n" +
                    "SUBQUERY(SPSEmailClassBase as e, COUNT(all,1), e.Status = 3001 AND e.Sent = 1) as sent_email,\r\n" +
                    "SUBQUERY(SPSEmailClassBase as e, COUNT(all,1), e.Status = 3003) as failed_email,\r\n" +
                    "SUBQUERY(DWPFileInfo as dwp, COUNT(all,1), dwp.Uploaded = 1) as attachments_count,\r\n" +
                    "SUBQUERY(DWPFileInfo as dwp, SUM(dwp.Size), dwp.Uploaded = 1) as attachments_size\r\n",
                    "1=1"
                );

            // authorization cache
            int? currentSessions = null;
            try
            {
                // cache may not be identical with active sessions because these cache has a default timeout of 5 minutes
                var authCache = dependencyResolver.Get<IAuthorizationCache>();
                if (authCache is CacheBase<AuthorizationInfo>)
                {

                    var baseType = authCache.GetType().BaseType;

                    if (baseType == null || !baseType.IsGenericType || baseType.GetGenericTypeDefinition().Name != "CacheBase`1")
                    {
                        throw new InvalidOperationException("Instance does not inherit from CacheBase<T>");
                    }

                    var cacheProp = baseType.GetProperty("Cache", BindingFlags.Static | BindingFlags.NonPublic);
                    if (cacheProp == null)
                    {
                        throw new MissingMemberException("Cache property not found");
                    }

                    var cache = (ICollectionCache<string, AuthorizationInfo>)cacheProp.GetValue(authCache);

                    // remove the default key (included in the cache since only the MagicKey can access the default object stored)
                    currentSessions = Math.Max(cache.Keys.Count() - 1,0);
                }
            }
            catch (Exception ex)
            {
                logger.Debug("Failed to get authorization cache data.", ex);
            }

            return data
                .AsEnumerable()
                .Select(row => new StatisticsMetric()
                {
                    PendingEmails = row.Field<int>("pending_email"),
                    SentEmails = row.Field<int>("sent_email"),
                    FailedEmails = row.Field<int>("failed_email"),
                    Attachments = row.Field<int>("attachments_count"),
                    AttachmentsSize = row.Field<long>("attachments_size"),
                    CurrentSessions = currentSessions,
                })
                .First();
        }

        public APITokenMetric[] LoadAPITokenMetrics()
        {
            var utcNow = DateTime.UtcNow;

            return
                this
                    .Load(
                        "PLSTSApiTokenBase",
                        string.Join(",", new string[]{
                            "Name, Enabled, CreationTime,(CASE WHEN (DATEPART(YEAR,ValidUntil) = 9999) THEN NULL ELSE ValidUntil END) as ValidUntil, ISNULL(User[FirstName + ' ' + LastName],User.LastName) as User",
                        }),
                        "1=1"
                    )
                    .AsEnumerable()
                    .Select(row => new APITokenMetric()
                    {
                        Name = row.Field<string>("Name"),
                        CreationTime = row.Field<DateTime>("CreationTime"),
                        ValidUntil = row.Field<DateTime?>("ValidUntil"),
                        Valid = (row.Field<int>("Enabled") == 1 && (row.Field<DateTime?>("ValidUntil") != null ? row.Field<DateTime?>("ValidUntil") > utcNow : true)),
                        CheckValid = true,
                        User = row.Field<string>("User"),
                    })
                    .ToArray();
        }

        public WorkflowMetric[] LoadWorkflowMetrics()
        {
            return
                this
                    .Load(
                        "PLSLXamlComponentClassBase",
                        "\r\n" +
                        "T(PLSLComponentClassBase).Name as name,\r\n" +
                        "1 as enable_failed_check,\r\n" +
                        "1 as enable_interval_check,\r\n" +
                        "SUBQUERY(\r\n" +
                        "  PLSLProcessInstanceClassBase AS i,\r\n" +
                        "  COUNT(all, i.*),\r\n" +
                        "  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "  AND i.State IN (4, 7)\r\n" +
                        ") AS queued,\r\n" +
                        "SUBQUERY(\r\n" +
                        "  PLSLProcessInstanceClassBase AS i,\r\n" +
                        "  COUNT(all, i.*),\r\n" +
                        "  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "  AND i.State IN (5, 0)\r\n" +
                        ") AS running,\r\n" +
                        "SUBQUERY(\r\n" +
                        "  PLSLProcessInstanceClassBase AS i,\r\n" +
                        "  COUNT(all, i.*),\r\n" +
                        "  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "  AND i.State IN (3)\r\n" +
                        ") AS aborted,\r\n" +
                        "SUBQUERY(\r\n" +
                        "  PLSLProcessInstanceClassBase AS i,\r\n" +
                        "  COUNT(all, i.*),\r\n" +
                        "  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "  AND i.State IN (1)\r\n" +
                        ") AS suspended,\r\n" +
                        "SUBQUERY(\r\n" +
                        "  PLSLProcessInstanceClassBase AS i,\r\n" +
                        "  COUNT(all, i.*),\r\n" +
                        "  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "  AND i.State IN (2)\r\n" +
                        ") AS finished,\r\n" +
                        "SUBQUERY(\r\n" +
                        "  PLSLProcessInstanceClassBase AS i,\r\n" +
                        "  MAX(i.Start),\r\n" +
                        "  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "  AND i.State = 2\r\n" +
                        ") AS last_succesful_execution,\r\n" +
                        "SUBQUERY(\r\n" +
                        "  PLSLProcessInstanceClassBase AS i,\r\n" +
                        "  MAX(i.Start),\r\n" +
                        "  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        ") AS last_execution,\r\n" +
                        "(\r\n" +
                        "  SUBQUERY(\r\n" +
                        "    PLSLProcessInstanceClassBase AS i,\r\n" +
                        "    SUM(DateDiff(second, i.Start, i.[End])),\r\n" +
                        "  \ti.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "    AND i.Start IS NOT NULL\r\n" +
                        "    AND i.[End]   IS NOT NULL\r\n" +
                        "  )\r\n" +
                        "  /\r\n" +
                        "  ISNULL(\r\n" +
                        "    SUBQUERY(\r\n" +
                        "      PLSLProcessInstanceClassBase AS i,\r\n" +
                        "      COUNT(all, i.*),\r\n" +
                        " \t  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "      AND i.Start IS NOT NULL\r\n" +
                        "      AND i.[End]   IS NOT NULL\r\n" +
                        "    ),\r\n" +
                        "    1\r\n" +
                        "  )\r\n" +
                        ") AS average_execution_time_seconds,\r\n" +
                        "SUBQUERY(\r\n" +
                        "  PLSLProcessInstanceClassBase AS i,\r\n" +
                        "  MAX(DateDiff(second, i.Start, i.[End])),\r\n" +
                        "  i.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "  AND i.Start IS NOT NULL\r\n" +
                        "  AND i.[End]   IS NOT NULL\r\n" +
                        "  AND i.[End] =\r\n" +
                        "      SUBQUERY(\r\n" +
                        "        PLSLProcessInstanceClassBase AS j,\r\n" +
                        "        MAX(j.[End]),\r\n" +
                        " \t \tj.T(PLSLWorkflowProcessInstanceClassBase).Workflow.[Expression-ObjectID] = base.[Expression-ObjectID]\r\n" +
                        "        AND j.Start IS NOT NULL\r\n" +
                        "        AND j.[End]   IS NOT NULL\r\n" +
                        "      )\r\n" +
                        ") AS last_execution_time_seconds",
                        "1=1"
                    )
                    .AsEnumerable()
                    .Select(row => new WorkflowMetric()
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
                        LastExecutionTimeSeconds = row.Field<int?>("last_execution_time_seconds"),
                    })
                    .ToArray();
        }

        public ConfigurationItemMetric[] LoadConfigurationItemMetrics()
        {
            var result = new List<ConfigurationItemMetric>();
            var dataSet = new DataSet();
            var query = @"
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


            update4u.SPS.DataLayer.Command.DirectDbCommand.FillDataSet(new Action<System.Data.Common.DbCommand>((dbCommand) =>
            {
                dbCommand.CommandText = query;
                dbCommand.CommandType = CommandType.Text;
            }), dataSet);

            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                result.Add(new ConfigurationItemMetric
                {
                    Count = row.Field<int>("Count"),
                    DisplayName = row.Field<string>("DisplayName"),
                    Name = row.Field<string>("Name"),
                });
            }

            return result.ToArray();
        }

        public InstanceInfoMetric LoadInstanceInfoMetric()
        {

            var metric = new InstanceInfoMetric();

            try
            {
                using (var reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Matrix42", false))
                {
                    if (reg != null)
                    {
                        var installLocation = reg.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(installLocation))
                        {
                            // Normalize: remove trailing separators and use forward slashes
                            metric.InstallPath = installLocation.TrimEnd('\\', '/').Replace("\\", "/");
                            metric.InstallDrive = installLocation.Length >= 1 ? installLocation.Substring(0, 1).ToUpperInvariant() : "unknown";
                        }
                    }
                }
            }
            catch
            {}

            if (string.IsNullOrEmpty(metric.InstallPath))
            {
                metric.InstallPath = @"C:/Program Files (x86)/Matrix42/Matrix42 Workplace Management"; // default value when registry is not available
                metric.InstallDrive = "C";
            }

            // SuiteUuxUrl from SPSAlertingConfiguration (first row)
            try
            {
                var alertingTable = this.Load("SPSAlertingConfiguration", "SuiteUuxUrl", "1=1");
                if (alertingTable.Rows.Count > 0)
                {
                    metric.InstanceUrl = alertingTable.Rows[0].Field<string>("SuiteUuxUrl") ?? "unknown";
                }
            }
            catch
            {
                metric.InstanceUrl = "unknown";
            }

            // SPSEnvironmentType from SPSGlobalConfigurationClassBase (first row)
            try
            {
                var globalConfigTable = this.Load("SPSGlobalConfigurationClassBase", "EnvironmentType.DisplayString as EnvironmentType", "1=1");
                if (globalConfigTable.Rows.Count > 0)
                {
                    var rawEnvironmentType = globalConfigTable.Rows[0].Field<string>("EnvironmentType");
                    metric.EnvironmentType = MetricsProvider.NormalizeEnvironmentType(rawEnvironmentType) ?? "unknown";
                }
            }
            catch
            {
                metric.EnvironmentType = "unknown";
            }

            RunSuiteUrlHealthCheck(metric);

            return metric;
        }

        private static readonly object SuiteUrlHealthCheckLock = new object();

        /// <summary>Run HTTPS request to Suite URL and set SslError on metric. Does not fail the method.</summary>
        /// <remarks>Uses ServicePointManager (process-wide); serialize via SuiteUrlHealthCheckLock to avoid concurrent callback overwrite.</remarks>
        private void RunSuiteUrlHealthCheck(InstanceInfoMetric metric)
        {
            var url = metric?.InstanceUrl;
            if (string.IsNullOrWhiteSpace(url) || url == "unknown")
            {
                metric.SuiteUrlSslError = "skipped";
                return;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) && !uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)))
            {
                metric.SuiteUrlSslError = "skipped";
                return;
            }

            if (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase))
            {
                var builder = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps };
                if (builder.Port == 80) builder.Port = 443;
                uri = builder.Uri;
            }

            SslPolicyErrors? capturedErrors = null;
            var success = false;
            DateTime? capturedExpiry = null;
            lock (SuiteUrlHealthCheckLock)
            {
                var previousCallback = ServicePointManager.ServerCertificateValidationCallback;
                try
                {
                    ServicePointManager.ServerCertificateValidationCallback =
                        (sender, certificate, chain, sslPolicyErrors) =>
                        {
                            capturedErrors = sslPolicyErrors;
                            // Capture cert expiry (NotAfter) regardless of validity for renewal monitoring
                            if (certificate != null)
                            {
                                try
                                {
                                    capturedExpiry = new X509Certificate2(certificate).NotAfter;
                                }
                                catch
                                {
                                    // ignore; do not fail the check
                                }
                            }
                            return sslPolicyErrors == SslPolicyErrors.None; // errors are already captured; invalid certificates are not trusted
                        };

                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Method = "GET";
                    request.Timeout = SuiteUrlRequestTimeoutMs;
                    request.ReadWriteTimeout = SuiteUrlRequestTimeoutMs;
                    request.AllowAutoRedirect = false;
                    request.ConnectionGroupName = "SuiteUrlHealthCheck-" + Guid.NewGuid().ToString("N");
                    request.UserAgent = "Evbetix-Metrics/1.0";

                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream != null)
                            stream.ReadByte();
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug("Suite URL health check failed.", ex);
                }
                finally
                {
                    ServicePointManager.ServerCertificateValidationCallback = previousCallback;
                }
            }

            if (capturedErrors == null)
            {
                metric.SuiteUrlSslError = success ? "unknown" : "request_failed";
                if (success)
                    logger.Debug("Suite URL health check: response received but no SSL errors captured (URL may be HTTP or TLS callback not invoked). InstanceUrl=" + url);
                return;
            }

            var err = capturedErrors.Value;
            metric.SuiteUrlSslCertExpiryTimestamp = capturedExpiry;
            metric.SuiteUrlSslError = FormatSslPolicyErrors(err);
            if (err != SslPolicyErrors.None)
                logger.Debug($"Suite URL SSL errors: {metric.SuiteUrlSslError}. InstanceUrl={url}");
        }

        private static string FormatSslPolicyErrors(SslPolicyErrors err)
        {
            if (err == SslPolicyErrors.None)
                return "none";
            var list = new List<string>();
            if ((err & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                list.Add("chain");
            if ((err & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
                list.Add("not_available");
            if ((err & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                list.Add("name_mismatch");
            return list.Count > 0 ? string.Join(",", list) : "none";
        }

        public SqlServerMetric LoadSqlServerMetrics()
        {
            var metric = new SqlServerMetric();

            // Core: connections, sessions, PLE, buffer hit ratio (computed from hit ratio and base counters as %). Skipped after a permission-style failure.
            if (!IsPermissionSkipped(CooldownKeySqlServerInstanceCore))
            {
                var queryCore = @"
                    SELECT
                        (SELECT COUNT(*) FROM sys.dm_exec_connections) AS connection_count,
                        (SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE is_user_process = 1) AS user_session_count,
                        (SELECT cntr_value FROM sys.dm_os_performance_counters WHERE object_name LIKE '%Buffer Manager%' AND counter_name = N'Page life expectancy') AS page_life_expectancy,
                        (SELECT cntr_value FROM sys.dm_os_performance_counters WHERE object_name LIKE '%Buffer Manager%' AND counter_name = N'Buffer cache hit ratio') AS buffer_cache_hit_ratio,
                        (SELECT cntr_value FROM sys.dm_os_performance_counters WHERE object_name LIKE '%Buffer Manager%' AND counter_name = N'Buffer cache hit ratio base') AS buffer_cache_hit_ratio_base;";
                try
                {
                    var dataSet = new System.Data.DataSet();
                    DirectDbCommand.FillDataSet(new Action<DbCommand>((dbCommand) =>
                    {
                        dbCommand.CommandText = queryCore;
                        dbCommand.CommandType = CommandType.Text;
                    }), dataSet);

                    if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                    {
                        var r = dataSet.Tables[0].Rows[0];
                        metric.ConnectionCount = r.Field<int>("connection_count");
                        metric.UserSessionCount = r.Field<int>("user_session_count");
                        var ple = r.Field<long?>("page_life_expectancy");
                        if (ple.HasValue)
                            metric.PageLifeExpectancySeconds = ple.Value;
                        var hitRatio = r.Field<long?>("buffer_cache_hit_ratio");
                        var hitRatioBase = r.Field<long?>("buffer_cache_hit_ratio_base");
                        if (hitRatio.HasValue && hitRatioBase.HasValue && hitRatioBase.Value > 0)
                            metric.BufferCacheHitRatio = hitRatio.Value * 100.0 / hitRatioBase.Value;
                    }
                }
                catch (Exception ex)
                {
                    if (IsPermissionStyleFailure(ex))
                        SetPermissionSkipped(CooldownKeySqlServerInstanceCore);
                    logger.Debug("Failed to load SQL Server instance metrics (core).", ex);
                }
            }

            // Waiting tasks (optional; skipped after a permission-style failure).
            if (!IsPermissionSkipped(CooldownKeySqlServerInstanceWaiting))
            {
                var queryWaiting = @"SELECT COUNT(*) AS waiting_tasks_count FROM sys.dm_os_waiting_tasks;";
                try
                {
                    var dataSet = new System.Data.DataSet();
                    DirectDbCommand.FillDataSet(new Action<DbCommand>((dbCommand) =>
                    {
                        dbCommand.CommandText = queryWaiting;
                        dbCommand.CommandType = CommandType.Text;
                    }), dataSet);

                    if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                    {
                        var r = dataSet.Tables[0].Rows[0];
                        var v = r.Field<int?>("waiting_tasks_count");
                        if (v.HasValue)
                            metric.WaitingTasksCount = v.Value;
                    }
                }
                catch (Exception ex)
                {
                    if (IsPermissionStyleFailure(ex))
                        SetPermissionSkipped(CooldownKeySqlServerInstanceWaiting);
                    logger.Debug("Failed to load SQL Server instance metrics (waiting tasks).", ex);
                }
            }

            // IO bytes (optional; skipped after a permission-style failure; one query for both read and write).
            if (!IsPermissionSkipped(CooldownKeySqlServerInstanceIo))
            {
                var queryIo = @"
                    SELECT
                        (SELECT ISNULL(SUM(num_of_bytes_read), 0) FROM sys.dm_io_virtual_file_stats(NULL, NULL)) AS database_read_bytes_total,
                        (SELECT ISNULL(SUM(num_of_bytes_written), 0) FROM sys.dm_io_virtual_file_stats(NULL, NULL)) AS database_write_bytes_total;";
                try
                {
                    var dataSet = new System.Data.DataSet();
                    DirectDbCommand.FillDataSet(new Action<DbCommand>((dbCommand) =>
                    {
                        dbCommand.CommandText = queryIo;
                        dbCommand.CommandType = CommandType.Text;
                    }), dataSet);

                    if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                    {
                        var r = dataSet.Tables[0].Rows[0];
                        var readBytes = r.Field<long?>("database_read_bytes_total");
                        if (readBytes.HasValue)
                            metric.DatabaseReadBytesTotal = readBytes.Value;
                        var writeBytes = r.Field<long?>("database_write_bytes_total");
                        if (writeBytes.HasValue)
                            metric.DatabaseWriteBytesTotal = writeBytes.Value;
                    }
                }
                catch (Exception ex)
                {
                    if (IsPermissionStyleFailure(ex))
                        SetPermissionSkipped(CooldownKeySqlServerInstanceIo);
                    logger.Debug("Failed to load SQL Server instance metrics (IO).", ex);
                }
            }

            // Processor time % of the default resource pool (optional; skipped after a permission-style failure). cntr_value in units of 1/10% → convert to 0–100.
            if (!IsPermissionSkipped(CooldownKeySqlServerInstanceCpu))
            {
                var queryCpu = @"SELECT cntr_value AS processor_time_pct_raw FROM sys.dm_os_performance_counters " +
                               @"WHERE object_name LIKE '%Resource Pool Stats%' AND counter_name = N'CPU usage %' AND instance_name = N'default';";
                try
                {
                    var dataSet = new System.Data.DataSet();
                    DirectDbCommand.FillDataSet(new Action<DbCommand>((dbCommand) =>
                    {
                        dbCommand.CommandText = queryCpu;
                        dbCommand.CommandType = CommandType.Text;
                    }), dataSet);

                    if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                    {
                        var r = dataSet.Tables[0].Rows[0];
                        var raw = r.Field<long?>("processor_time_pct_raw");
                        if (raw.HasValue)
                            metric.ProcessorTimePct = (float)(raw.Value / 10.0);
                    }
                }
                catch (Exception ex)
                {
                    if (IsPermissionStyleFailure(ex))
                        SetPermissionSkipped(CooldownKeySqlServerInstanceCpu);
                    logger.Debug("Failed to load SQL Server instance metrics (CPU).", ex);
                }
            }

            return metric;
        }

        /// <summary>
        /// Collects per-database metrics for the monitored DB (main DB).
        /// When update4u.SPS.History-databaseConnectString is configured, also queries that database and returns those rows.
        /// </summary>
        public SqlServerDatabaseMetricRow[] LoadSqlServerDatabaseMetrics()
        {
            var rows = new List<SqlServerDatabaseMetricRow>();

            // --- Monitored DB (main DB) ---
            if (!IsPermissionSkipped(CooldownKeySqlServerDbLevel1))
            {
            try
            {
                var dataSet = new System.Data.DataSet();
                DirectDbCommand.FillDataSet(new Action<DbCommand>((dbCommand) =>
                {
                    dbCommand.CommandText = SqlServerDatabaseMetricsLevel1;
                    dbCommand.CommandType = CommandType.Text;
                }), dataSet);

                if (dataSet.Tables.Count > 0)
                {
                        foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                        {
                            rows.Add(new SqlServerDatabaseMetricRow()
                    {
                        MetricName = row.Field<string>("metric"),
                        DatabaseName = row.Field<string>("db_name"),
                                Label2 = row["label2"] == System.DBNull.Value || row["label2"] == null ? null : row.Field<string>("label2"),
                        Value = row.Field<long>("value")
                    });
                }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IsPermissionStyleFailure(ex))
                            SetPermissionSkipped(CooldownKeySqlServerDbLevel1);
                        logger.Debug("Failed to load SQL Server database metrics (Level 1 - VIEW DATABASE STATE).", ex);
                    }
                }

                if (!IsPermissionSkipped(CooldownKeySqlServerDbLevel2))
                {
                    try
                    {
                var dataSet = new System.Data.DataSet();
                DirectDbCommand.FillDataSet(new Action<DbCommand>((dbCommand) =>
                {
                    dbCommand.CommandText = SqlServerDatabaseMetricsLevel2;
                    dbCommand.CommandType = CommandType.Text;
                }), dataSet);

                if (dataSet.Tables.Count > 0)
                {
                        foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                        {
                            rows.Add(new SqlServerDatabaseMetricRow()
                    {
                        MetricName = row.Field<string>("metric"),
                        DatabaseName = row.Field<string>("db_name"),
                                Label2 = row["label2"] == System.DBNull.Value || row["label2"] == null ? null : row.Field<string>("label2"),
                        Value = row.Field<long>("value")
                    });
                    }
                }
                }
                catch (Exception ex)
                {
                    if (IsPermissionStyleFailure(ex))
                        SetPermissionSkipped(CooldownKeySqlServerDbLevel2);
                    logger.Debug("Failed to load SQL Server database metrics (Level 2 - msdb backup ages). Skipping backup metrics.", ex);
                }
            }

            // --- Optional: database referenced by update4u.SPS.History-databaseConnectString ---
            // The query is executed on a connection to that DB so DB_NAME() = configured DB.
            var historyConnectionString = GetHistoryDatabaseConnectionString();
            if (!string.IsNullOrWhiteSpace(historyConnectionString) && !IsPermissionSkipped(CooldownKeySqlServerDbHistory))
            {
                RunDatabaseMetricsOnConnection(historyConnectionString, rows);
            }

            return rows.ToArray();
        }

        /// <summary>Gets the SQL connection string for update4u.SPS.History-databaseConnectString via reflection (works in host context).</summary>
        private string GetHistoryDatabaseConnectionString()
        {
            try
            {
                var providerType = Type.GetType("Update4u.SPS.Config.Provider, update4u.SPS.Config", false)
                    ?? Type.GetType("update4u.SPS.Config.Provider, update4u.SPS.Config", false);
                if (providerType == null) return null;
                var settingsProp = providerType.GetProperty("Settings", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                if (settingsProp == null) return null;
                object instance = null;
                if (!settingsProp.GetGetMethod().IsStatic)
                {
                    var instanceProp = providerType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                    if (instanceProp != null) instance = instanceProp.GetValue(null);
                }
                var settings = settingsProp.GetValue(instance);
                if (settings == null) return null;
                var settingsType = settings.GetType();
                var itemGetMethod = settingsType.GetMethod("get_Item", new[] { typeof(string) });
                if (itemGetMethod == null) return null;
                var value = itemGetMethod.Invoke(settings, new object[] { HistoryDatabaseConnectionStringKey });
                return value as string;
            }
            catch (Exception ex)
            {
                logger.Debug("Failed to get history database connection string for metrics.", ex);
                return null;
            }
        }

        /// <summary>Runs Level 1 + Level 2 database metrics on the database referenced by connectionString and appends rows. Level 2 (msdb on that server) is skipped if it fails.</summary>
        private void RunDatabaseMetricsOnConnection(string connectionString, List<SqlServerDatabaseMetricRow> rows)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd1 = new System.Data.SqlClient.SqlCommand(SqlServerDatabaseMetricsLevel1, conn))
                    {
                        cmd1.CommandTimeout = 30;
                        using (var reader = cmd1.ExecuteReader())
                        {
                            var dt1 = new System.Data.DataTable();
                            dt1.Load(reader);
                            foreach (System.Data.DataRow row in dt1.Rows)
                            {
                                rows.Add(new SqlServerDatabaseMetricRow()
                                {
                                    MetricName = row.Field<string>("metric"),
                                    DatabaseName = row.Field<string>("db_name"),
                                    Label2 = row["label2"] == System.DBNull.Value || row["label2"] == null ? null : row.Field<string>("label2"),
                                    Value = row.Field<long>("value")
                                });
                            }
                        }
                    }
                    try
                    {
                        using (var cmd2 = new System.Data.SqlClient.SqlCommand(SqlServerDatabaseMetricsLevel2, conn))
                        {
                            cmd2.CommandTimeout = 30;
                            using (var reader = cmd2.ExecuteReader())
                            {
                                var dt2 = new System.Data.DataTable();
                                dt2.Load(reader);
                                foreach (System.Data.DataRow row in dt2.Rows)
                                {
                                    rows.Add(new SqlServerDatabaseMetricRow()
                                    {
                                        MetricName = row.Field<string>("metric"),
                                        DatabaseName = row.Field<string>("db_name"),
                                        Label2 = row["label2"] == System.DBNull.Value || row["label2"] == null ? null : row.Field<string>("label2"),
                                        Value = row.Field<long>("value")
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IsPermissionStyleFailure(ex))
                            SetPermissionSkipped(CooldownKeySqlServerDbHistory);
                        logger.Debug("Failed to load SQL Server database metrics (Level 2 - msdb) for history database. Skipping backup metrics.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsPermissionStyleFailure(ex))
                    SetPermissionSkipped(CooldownKeySqlServerDbHistory);
                logger.Debug("Failed to load SQL Server database metrics for history database.", ex);
            }
        }
    }
}
