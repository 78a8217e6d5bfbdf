/*
 * Exercises the running web host through its HTTP routes, with one class per area. All classes
 * share the single WebHostFixture, and so one host process and one store file. Licensing tests
 * drive the registration state through the store file and route calls. Monitoring tests install,
 * control and remove Alloy and expect it to be absent at the start. Metrics tests look in the
 * Prometheus text for per-block success lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts;
using Evbetix.RENVILIO.Common.DataContracts;
using Matrix42.Logging.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evbetix.RENVILIO.Tests
{
    [Collection("web host")]
    public class LicensingRouteTests
    {
        private readonly WebHostFixture host;
        private readonly string product = TestPlatform.CentralAdministration.ToString();

        public LicensingRouteTests(WebHostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task Product_returns_the_installed_product_and_null_for_an_unknown_id()
        {
            Assert.Equal("Evbetix Central Administration", (string)JObject.Parse(await host.Get("Licensing/Product/" + product))["Name"]);
            // An unknown id yields the JSON literal null, not an error status.
            Assert.Equal("null", await host.Get("Licensing/Product/" + Guid.NewGuid()));
        }

        [Fact]
        public async Task ActivateLicense_tells_malformed_text_from_a_bad_signature_and_the_product_stays_unlicensed()
        {
            var forged = new License
            {
                Product = TestPlatform.CentralAdministration,
                Installation = Guid.NewGuid(),
                ValidUntil = DateTime.UtcNow.AddYears(1),
                IssueDate = DateTime.UtcNow,
                ComputerName = Environment.MachineName,
                Hash = new byte[128]
            };
            // The licence text is Base64 of the licence JSON; URL-encoding keeps +, / and = intact
            // in the query string.
            var forgedText = WebUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(forged))));

            // Text that cannot be decoded gives Malformed, while the well-formed licence whose
            // hash was not made by signing gives Invalid. In both cases the product's state route
            // still reports false.
            Assert.Equal(((int)LicensingStatus.Malformed).ToString(), await host.Get($"Licensing/ActivateLicense?license=not-a-licence&productID={product}"));
            Assert.Equal(((int)LicensingStatus.Invalid).ToString(), await host.Get($"Licensing/ActivateLicense?license={forgedText}&productID={product}"));
            Assert.Equal("false", await host.Get($"Licensing/Product/{product}/state"));
        }

        [Fact]
        public async Task Products_reports_the_state_that_GoOffline_DeleteRegistrationState_and_ResetRegistration_set()
        {
            async Task<RegistrationState> State() => (RegistrationState)(int)JObject.Parse(await host.Get("Licensing/Products"))["State"];

            await host.Get("Licensing/GoOffline");
            Assert.Equal(RegistrationState.Offline, await State());
            await host.Get("Licensing/DeleteRegistrationState");
            Assert.Equal(RegistrationState.Unregistered, await State());

            // Writing a token straight into the store changes the next answer to Registered, so
            // the host is expected to read the store on each call. ResetRegistration then clears
            // that state again.
            File.WriteAllText(host.StoreFile, "{\"RegistrationToken\":\"issued-earlier\"}");
            Assert.Equal(RegistrationState.Registered, await State());
            await host.Get("Licensing/ResetRegistration");
            Assert.Equal(RegistrationState.Unregistered, await State());
        }

        [Fact]
        public async Task Register_system_flags_AcceptTerms_and_UserTypes_answer_from_the_refusing_licence_server()
        {
            // With the licence server refusing, registration returns false and both system flags
            // stay false. AcceptTerms records no version, while UserTypes still answers true.
            Assert.Equal("false", await host.Post("Licensing/Register", "{\"CustomerName\":\"Example Ltd\",\"Email\":\"it@example.com\"}"));
            Assert.Equal("false", await host.Get("Licensing/IsDevSystem"));
            Assert.Equal("false", await host.Get("Licensing/IsTestSystem"));
            await host.Post("Licensing/AcceptTerms?termsVersion=4");
            Assert.Equal(JValue.CreateNull(), JObject.Parse(await host.Get("Licensing/Products"))["AcceptedTermsVersion"]);
            Assert.Equal("true", await host.Get("Licensing/UserTypes"));
        }
    }

    [Collection("web host")]
    public class MonitoringRouteTests
    {
        private readonly WebHostFixture host;

        public MonitoringRouteTests(WebHostFixture host)
        {
            this.host = host;
        }

        private async Task<JObject> State() => JObject.Parse(await host.Get("Monitoring/State"));

        [Fact]
        public async Task Install_service_actions_and_uninstall_change_the_state()
        {
            // Starts from nothing installed, which holds because the fixture deletes the Alloy
            // folders before launching the host and this test uninstalls at its end.
            var before = await State();
            Assert.False((bool)before["IsInstalled"]);
            Assert.False((bool)before["ServiceExists"]);

            Assert.Equal("\"Alloy installed successfully.\"", await host.Post("Monitoring/Install?install=true"));
            var installed = await State();
            Assert.True((bool)installed["IsInstalled"]);
            Assert.True((bool)installed["ServiceExists"]);
            // ServiceStatus reads 4 after install and after start, and 1 after stop.
            Assert.Equal(4, (int)installed["ServiceStatus"]);
            // The generated config.alloy in the reported install folder must scrape this host's
            // metrics route and push to the endpoint on port 8087.
            var configuration = File.ReadAllText(Path.Combine((string)installed["InstallDir"], "config.alloy"));
            Assert.Contains("metrics_path = \"/api/Evbetix/Metrics\"", configuration);
            Assert.Contains("url = \"http://127.0.0.1:8087/api/prom/push\"", configuration);

            Assert.Equal("\"Alloy service stopped.\"", await host.Post("Monitoring/Service?action=stop"));
            Assert.Equal(1, (int)(await State())["ServiceStatus"]);
            Assert.Equal("\"Alloy service started.\"", await host.Post("Monitoring/Service?action=start"));
            Assert.Equal(4, (int)(await State())["ServiceStatus"]);
            // Actions match case-insensitively; an unknown or empty action answers null and leaves
            // the status at 4.
            Assert.Equal("\"Alloy service restarted.\"", await host.Post("Monitoring/Service?action=RESTART"));
            Assert.Equal("null", await host.Post("Monitoring/Service?action=pause"));
            Assert.Equal("null", await host.Post("Monitoring/Service?action="));
            Assert.Equal(4, (int)(await State())["ServiceStatus"]);

            // Asking for install and uninstall together is rejected before either runs, so the
            // uninstall that follows still finds Alloy installed.
            Assert.Equal("\"Cannot specify both install and uninstall.\"", await host.Post("Monitoring/Install?install=true&uninstall=true"));
            Assert.Equal("\"Alloy uninstalled successfully.\"", await host.Post("Monitoring/Install?uninstall=true"));
            var removed = await State();
            Assert.False((bool)removed["IsInstalled"]);
            Assert.False((bool)removed["ServiceExists"]);
        }

        [Fact]
        public async Task TestAuth_is_accepted_with_the_configured_credentials_and_refused_with_others()
        {
            // The route checks with the host process's credentials. True here and false in-process
            // shows that the answer depends on the configuration of the process that asks.
            Assert.Equal("true", await host.Get("Monitoring/TestAuth"));
            // This process's settings hold a wrong password for the same endpoint.
            Assert.False(await new AlloyProvisioningService(LogFactory.GetLog(GetType())).TestAuthAsync());
        }
    }

    [Collection("web host")]
    public class MetricsRouteTests
    {
        /// <summary>
        /// Order matters: Collected keeps this order, and the tests compare whole arrays.
        /// </summary>
        private static readonly string[] Blocks = { "workflow", "api_token", "statistics", "extension", "configuration_item", "worker", "gdie", "instance_info", "sqlserver", "sqlserver_database" };
        private readonly WebHostFixture host;

        public MetricsRouteTests(WebHostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// A block counts as collected when a success line with its metric_type label appears; the
        /// doubled brace is a literal brace in the interpolated string.
        /// </summary>
        private static string[] Collected(string metrics) =>
            Blocks.Where(b => metrics.Contains($"evbetix_wsm_metric_collection_success{{metric_type=\"{b}\"")).ToArray();

        [Fact]
        public async Task Metrics_serves_every_block_computed_from_the_platform_data()
        {
            var response = await host.Client.GetAsync("Metrics");
            var metrics = await response.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/plain; charset=utf-8; version=0.0.4", response.Content.Headers.ContentType.ToString());
            Assert.Equal(Blocks, Collected(metrics));
            // Exactly one success line per block must end in the value 1, so no block reports
            // failure or appears twice.
            Assert.Equal(Blocks.Length, metrics.Split('\n').Count(l => l.StartsWith("evbetix_wsm_metric_collection_success{") && l.EndsWith(" 1")));
            Assert.Contains("evbetix_wsm_sqlserver_buffer_cache_hit_ratio{env=\"prod\"", metrics);
            // The .* skips any further labels, and the trailing newline keeps a value such as 10
            // from matching 1.
            Assert.Matches("evbetix_wsm_worker_operative\\{state_name=\"Online\",worker=\"Worker APP01\".*\\} 1\n", metrics);
            Assert.Matches("evbetix_wsm_worker_operative\\{state_name=\"Draining\",worker=\"Worker APP02\".*\\} 0\n", metrics);
            Assert.Matches("evbetix_wsm_apitokens_valid\\{name=\"Old import\".*\\} 0\n", metrics);
            Assert.Matches("evbetix_wsm_apitokens_valid_until\\{name=\"Old import\".*\\} 1738368000\n", metrics);
        }

        [Fact]
        public async Task Disable_leaves_out_exactly_the_named_blocks_in_either_form()
        {
            // Except keeps the remaining eight blocks in their Blocks order.
            var expected = Blocks.Except(new[] { "workflow", "gdie" }).ToArray();
            Assert.Equal(expected, Collected(await host.Get("Metrics?disable=workflow,gdie")));
            // Names are also accepted as repeated parameters, in any case and with surrounding
            // spaces. Empty entries in a list disable nothing.
            Assert.Equal(expected, Collected(await host.Get("Metrics?disable=Workflow&disable=%20gdie%20")));
            Assert.Equal(Blocks, Collected(await host.Get("Metrics?disable=,,")));
        }

        [Fact]
        public async Task A_caller_that_is_not_on_this_machine_is_refused()
        {
            using (var remote = new HttpClient())
            {
                // Unlike the fixture's client on port 8085, this request goes to port 8088 on the
                // same address, and that entry must refuse it with 403 and the plain-text message.
                var response = await remote.GetAsync("http://127.0.0.1:8088/api/Evbetix/Metrics");
                Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
                Assert.Equal("Forbidden: local access only.\n", await response.Content.ReadAsStringAsync());
            }
        }
    }
}
