/*
 * Checks metrics collection against the data engine's in-memory tables, which each test edits
 * before reading metrics. The tests cover label escaping in the Prometheus output and worker
 * running states. They also cover a statistics row without attachment size and the remembered
 * skipping of permission-denied SQL Server queries. One test checks that a failing block only
 * zeroes its own success gauge.
 */
using System;
using System.Data;
using System.Linq;
using Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
using Matrix42.Hosting;
using update4u.SPS.DataLayer;
using Xunit;

namespace Evbetix.RENVILIO.Tests
{
    public class MetricsTests
    {
        private readonly DependencyContainer container = TestPlatform.Start();

        private static DataTable Table(string name) => SPSDataEngine.Instance().Data.Tables[name];

        [Fact]
        public void Label_values_are_escaped()
        {
            var builder = new PrometheusMetricsBuilder();
            // Escaping traced: a backslash becomes \\, a quote becomes \", and a newline becomes
            // \n. The line has the form name{label="value"} value followed by a newline.
            builder.Gauge("m", 1.5, new[] { Tuple.Create("path", "C:\\dir \"x\"\nnext") });
            Assert.Equal("m{path=\"C:\\\\dir \\\"x\\\"\\nnext\"} 1.5\n", builder.ToString());
        }

        [Fact]
        public void A_worker_is_operative_in_states_8_1_and_2_while_its_token_has_not_expired()
        {
            var workers = Table("PLSLWorkerClassBase");
            // The first row's values serve as a template, so the columns not set below keep values
            // the repository can read.
            var template = workers.Rows[0].ItemArray;
            workers.Rows.Clear();
            // States 2 and 8 count as running when there is no expiry or a future one. State 1
            // does not run once its token has expired, and state 4 never runs.
            foreach (var (alias, state, expiry) in new (string, int, object)[]
            {
                ("idle, no expiry", 2, DBNull.Value), ("draining, expired", 1, DateTime.UtcNow.AddHours(-1)),
                ("online, valid", 8, DateTime.UtcNow.AddHours(1)), ("stopped", 4, DBNull.Value)
            })
            {
                var row = workers.Rows.Add(template);
                row["ComputerAlias"] = alias;
                row["State"] = state;
                row["TokenExpirationDate"] = expiry;
            }

            // The assertions show each worker's Name comes from ComputerAlias.
            var running = new MetricsDataRepository(container, container.Get<Matrix42.Logging.Contracts.ILog>()).LoadWorkerMetrics().ToDictionary(w => w.Name, w => w.Running);
            Assert.True(running["idle, no expiry"]);
            Assert.False(running["draining, expired"]);
            Assert.True(running["online, valid"]);
            Assert.False(running["stopped"]);
        }

        [Fact]
        public void Statistics_without_uploaded_attachments_report_a_size_of_zero()
        {
            var statistics = Table("SchemaVersion").Rows[0];
            statistics["attachments_count"] = 0;
            // A count of zero with a null size must give a size of 0, not a failure.
            statistics["attachments_size"] = DBNull.Value;

            var metric = new MetricsDataRepository(container, container.Get<Matrix42.Logging.Contracts.ILog>()).LoadStatisticMetrics();
            Assert.Equal(0, metric.Attachments);
            Assert.Equal(0L, metric.AttachmentsSize);
        }

        [Fact]
        public void A_permission_denial_skips_its_query_from_then_on_while_other_failures_are_retried()
        {
            // The same repository is used for both loads, since the remembered denial lives in it.
            var repository = new MetricsDataRepository(container, container.Get<Matrix42.Logging.Contracts.ILog>());
            var denied = SPSDataEngine.Instance().Data.Tables.Add("Denied");
            denied.Columns.Add("Object", typeof(string));
            // The query on sys.dm_os_waiting_tasks is denied. Removing the io table makes the io
            // query fail for another reason.
            denied.Rows.Add("sys.dm_os_waiting_tasks");
            var io = Table("sys.dm_io_virtual_file_stats");
            SPSDataEngine.Instance().Data.Tables.Remove(io);

            var failed = repository.LoadSqlServerMetrics();
            Assert.Null(failed.WaitingTasksCount);
            Assert.Null(failed.DatabaseReadBytesTotal);
            // Both failing values come back null, while the connection count still comes from its
            // own table.
            Assert.Equal(42, failed.ConnectionCount);

            SPSDataEngine.Instance().Data.Tables.Remove(denied);
            SPSDataEngine.Instance().Data.Tables.Add(io);
            // With both causes gone, the denied query stays skipped and its value stays null. The
            // other query is retried and now yields 734003200.
            var later = repository.LoadSqlServerMetrics();
            Assert.Null(later.WaitingTasksCount);
            Assert.Equal(734003200L, later.DatabaseReadBytesTotal);
        }

        [Fact]
        public void A_block_whose_data_fails_reports_failure_and_the_others_still_come()
        {
            // Removing this table makes the gdie block's data fail.
            SPSDataEngine.Instance().Data.Tables.Remove("GDIEImportClassBase");

            // Passing "workflow" keeps that block out of the output, as the last assertion checks.
            var metrics = container.Get<IMetricsProvider>().BuildMetrics(new[] { "workflow" });

            // Every success gauge carries env="prod" and the machine name as instance. The failed
            // gdie block reports 0, and the worker block still reports 1.
            Assert.Contains("evbetix_wsm_metric_collection_success{metric_type=\"gdie\",env=\"prod\",instance=\"" + Environment.MachineName + "\"} 0\n", metrics);
            Assert.Contains("evbetix_wsm_metric_collection_success{metric_type=\"worker\",env=\"prod\",instance=\"" + Environment.MachineName + "\"} 1\n", metrics);
            Assert.DoesNotContain("metric_type=\"workflow\"", metrics);
        }
    }
}
