/*
 * Turns HTTP calls into install, uninstall, start, stop, restart and authentication-check commands
 * on one injected provisioning service, and reports its state. Every call passes a default
 * cancellation token, so an operation is not cancelled when the client disconnects. Outcomes are
 * reported as message strings rather than status codes: invalid or missing choices still produce a
 * normal response, and a failure inside the service surfaces only as an exception from the awaited
 * call.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Evbetix.RENVILIO.CentralAdministration.Services.Monitoring
{
    /// <summary>
    /// HTTP endpoints for Alloy installation management and service control.
    /// All mutating operations are delegated to <see cref="IAlloyProvisioningService"/>.
    /// </summary>
    [RoutePrefix("api/Evbetix/Monitoring")]
    public class AlloyProvisioningController : ApiController
    {
        private readonly IAlloyProvisioningService alloyService;

        /// <summary>
        /// Initializes a new instance of <see cref="AlloyProvisioningController"/>.
        /// </summary>
        public AlloyProvisioningController(IAlloyProvisioningService alloyService)
        {
            this.alloyService = alloyService;
        }

        /// <summary>
        /// Returns the current installation and service state.
        /// </summary>
        [HttpGet]
        [Route("State")]
        public async Task<AlloyInstallState> GetState()
            => await alloyService.GetStateAsync(default(CancellationToken));

        /// <summary>
        /// Installs or upgrades Alloy when <paramref name="install"/> is <c>true</c>,
        /// or uninstalls it when <paramref name="uninstall"/> is <c>true</c>.
        /// </summary>
        /// <param name="install">Set to <c>true</c> to install or upgrade Alloy.</param>
        /// <param name="uninstall">Set to <c>true</c> to uninstall Alloy immediately.</param>
        [HttpPost]
        [Route("Install")]
        public async Task<string> Install([FromUri] bool install = false, [FromUri] bool uninstall = false)
        {
            // Checked first so sending both flags never reaches either operation; for example
            // install=true&uninstall=true returns this message and changes nothing.
            if (install && uninstall)
                return "Cannot specify both install and uninstall.";

            if (install)
            {
                // A new, empty request is sent, so every install setting is left to the service.
                await alloyService.InstallOrUpgradeAsync(new AlloyProvisioningRequest(), default(CancellationToken));
                return "Alloy installed successfully.";
            }

            if (uninstall)
            {
                await alloyService.UninstallAsync(true, default(CancellationToken));
                return "Alloy uninstalled successfully.";
            }

            // Reached when both flags are false, which is also what an empty query gives, since
            // both default to false.
            return "Please specify either install=true or uninstall=true.";
        }

        /// <summary>
        /// Sends a start, stop, or restart command to the Alloy service.
        /// Accepted values: <c>start</c>, <c>stop</c>, <c>restart</c> (case-insensitive).
        /// </summary>
        [HttpPost]
        [Route("Service")]
        public async Task<string> Service([FromUri] string action)
        {
            // A blank or missing action returns null, the same result as an unrecognised action,
            // and no error is raised.
            if (string.IsNullOrWhiteSpace(action))
                return null;

            // Lower-casing with the invariant culture makes matching independent of case and of
            // the server's locale, so RESTART and Restart both reach the restart branch.
            switch (action.ToLowerInvariant())
            {
                case "start":
                    await alloyService.StartAsync(default(CancellationToken));
                    return "Alloy service started.";
                case "stop":
                    await alloyService.StopAsync(default(CancellationToken));
                    return "Alloy service stopped.";
                case "restart":
                    await alloyService.RestartAsync(default(CancellationToken));
                    return "Alloy service restarted.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Performs an authentication check through the provisioning service.
        /// </summary>
        [HttpGet]
        [Route("TestAuth")]
        public Task<bool> TestAuth()
            => alloyService.TestAuthAsync(default(CancellationToken));
    }
}
