using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;

using System.Threading.Tasks;
using System.Web.Http;

namespace Evbetix.RENVILIO.CentralAdministration.Services.Monitoring
{
	[RoutePrefix("api/Evbetix/Monitoring")]
	public class AlloyProvisioningController : ApiController
	{
		private readonly IAlloyProvisioningService alloyService;

		public AlloyProvisioningController(IAlloyProvisioningService alloyService)
		{
			this.alloyService = alloyService;
		}

		[HttpGet]
		[Route("State")]
		public async Task<AlloyInstallState> GetState()
		{
			return await alloyService.GetStateAsync();
		}

		[HttpPost]
		[Route("Install")]
		public async Task<string> Install([FromUri] bool install = false, [FromUri] bool uninstall = false)
		{
			if (install && uninstall)
			{
				return "Cannot specify both install and uninstall.";
			}

			if (install)
			{
				await alloyService.InstallOrUpgradeAsync(new AlloyProvisioningRequest());
				return "Alloy installed successfully.";
			}
			if (uninstall)
			{
				await alloyService.UninstallAsync(true);
				return "Alloy uninstalled successfully.";
			}
			return "Please specify either install=true or uninstall=true.";
		}

		[HttpPost]
		[Route("Service")]
		public async Task<string> Service([FromUri] string action)
		{
			if (string.IsNullOrWhiteSpace(action))
				return null;

			switch (action.ToLowerInvariant())
			{
				case "start":
					await alloyService.StartAsync();
					return "Alloy service started.";
				case "stop":
					await alloyService.StopAsync();
					return "Alloy service stopped.";
				case "restart":
					await alloyService.RestartAsync();
					return "Alloy service restarted.";
				default:
					return null;
			}
		}

		[HttpGet]
		[Route("TestAuth")]
		public Task<bool> TestAuth()
		{
			return alloyService.TestAuthAsync();
		}
	}
}
