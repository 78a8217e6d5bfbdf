/*
 * Checks whether a product is licensed for the running workflow. When the workflow context is
 * missing or reports the internal engine, it asks the locally registered licensing service. For
 * any other engine it calls a web service by its fixed id through the extension executor's web API
 * client, passing the product id.
 */
using System;
using System.Activities;
using Evbetix.RENVILIO.Common.ServiceContracts;
using Matrix42.Http.Client.Contracts;
using Matrix42.Workflows.Contracts;
using Microsoft.Practices.ServiceLocation;

namespace Evbetix.RENVILIO.Workflows.Common
{
	public static class Licensing
	{
		private static readonly Guid IS_LICENSED_WEBSERVICE_ID = new Guid("7404d7bd-7726-ce85-9f1c-08d87fdc6155");
		public static bool IsLicensed(ActivityContext context, Guid productId)
		{
			var ctx = context.GetExtension<IWorkflowContextExtention>();
			var wfContext = ctx?.CurrentContext as IWorkflowWorkerContext;
			switch (wfContext?.Engine ?? WorkflowEngine.Internal)
			{
				case WorkflowEngine.Internal:
					return ServiceLocator.Current.GetInstance<IProductLicensingService>().IsLicensed(productId);
				default:
					var executor = context.GetExtension<IExtensionExecutor>();
					var proxyContainer = executor.Get<IProxyContainer>();
					var webApiClient = proxyContainer.GetWebApiClient();

					return webApiClient.
						Run<bool>(IS_LICENSED_WEBSERVICE_ID, new Argument("productID", productId));
			}
		}

		/// <summary>
		/// Extension-method form of IsLicensed, so activity code can call it directly on its
		/// context.
		/// </summary>
		public static bool CheckLicense(this ActivityContext self, Guid productId)
		{
			return IsLicensed(self, productId);
		}
	}
}
