/*
 * Holds a plain snapshot of the monitoring agent's install: whether it is installed and where,
 * whether its Windows service exists and what state it is in, and whether an install is under way.
 * The parameterless constructor leaves every flag false and both nullable values null, which lets
 * a serializer build it and fill properties one by one. The other constructor sets all five at
 * once.
 */
#nullable enable
using System.ServiceProcess;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring
{
    public sealed class AlloyInstallState
    {
        public bool IsInstalled { get; set; }
        public string? InstallDir { get; set; }
        public bool ServiceExists { get; set; }

        /// <summary>
        /// Nullable because ServiceControllerStatus has no member meaning no service, so null is
        /// the only way to carry no status.
        /// </summary>
        public ServiceControllerStatus? ServiceStatus { get; set; }

        public bool IsInstalling { get; set; }

        public AlloyInstallState() { }

        /// <summary>
        /// isInstalling defaults to false, so callers describing a settled state can leave it out.
        /// </summary>
        public AlloyInstallState(
            bool isInstalled,
            string? installDir,
            bool serviceExists,
            ServiceControllerStatus? serviceStatus,
            bool isInstalling = false)
        {
            IsInstalled = isInstalled;
            InstallDir = installDir;
            ServiceExists = serviceExists;
            ServiceStatus = serviceStatus;
            IsInstalling = isInstalling;
        }
    }
}
