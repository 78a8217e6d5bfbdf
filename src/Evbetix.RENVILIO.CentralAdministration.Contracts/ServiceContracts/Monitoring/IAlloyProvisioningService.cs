/*
 * Declares an asynchronous provisioning lifecycle: reading install state, installing or upgrading
 * from a request, uninstalling, stopping, starting, restarting and testing authentication. Every
 * method takes an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring
{
    public interface IAlloyProvisioningService
    {
        Task<AlloyInstallState> GetStateAsync(CancellationToken ct = default);

        Task InstallOrUpgradeAsync(AlloyProvisioningRequest request, CancellationToken ct = default);

        /// <summary>
        /// silent defaults to true when callers omit it.
        /// </summary>
        Task UninstallAsync(bool silent = true, CancellationToken ct = default);

        Task RestartAsync(CancellationToken ct = default);

        Task StopAsync(CancellationToken ct = default);

        Task StartAsync(CancellationToken ct = default);

        Task<bool> TestAuthAsync(CancellationToken ct = default);
    }
}
