using System.ServiceProcess;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring
{
    public sealed class AlloyProvisioningRequest
    {
    }

    public sealed class AlloyInstallState
    {
        public bool IsInstalled { get; set; }
        public string InstallDir { get; set; }
        public bool ServiceExists { get; set; }
        public ServiceControllerStatus? ServiceStatus { get; set; }
        public bool IsInstalling { get; set; }
        public AlloyInstallState() { }
        public AlloyInstallState(bool isInstalled, string installDir, bool serviceExists, ServiceControllerStatus? serviceStatus, bool isInstalling = false)
        {
            IsInstalled = isInstalled;
            InstallDir = installDir;
            ServiceExists = serviceExists;
            ServiceStatus = serviceStatus;
            IsInstalling = isInstalling;
        }
    }
}
