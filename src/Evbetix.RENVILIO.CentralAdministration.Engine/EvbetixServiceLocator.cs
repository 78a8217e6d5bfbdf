/*
 * Wraps the host's global service locator. On first access it registers singleton mappings for the
 * online-licensing, products, product-licensing, platform-event, metrics and Alloy services with
 * the host's dependency container, so later lookups through Locator can resolve them.
 */
using Matrix42.Hosting.Contracts;
using Matrix42.Hosting.Contracts.DependencyResolver;

using Evbetix.RENVILIO.CentralAdministration.BizLogic;
using Evbetix.RENVILIO.CentralAdministration.BizLogic.Initialization;
using Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;

namespace Evbetix.RENVILIO.CentralAdministration.Engine
{
  public class EvbetixServiceLocator
  {
    private static EvbetixServiceLocator instance;
    public static EvbetixServiceLocator Instance
    {
      get
      {
        // The constructor, and with it the registration, runs only on the first access, while
        // instance is still null.
        if (instance == null)
        {
          instance = new EvbetixServiceLocator();
        }
        return instance;
      }
    }

    private EvbetixServiceLocator()
    {
      var mainServices = ServiceLocator.Current.GetInstance<IDependencyContainer>();
      mainServices.RegisterSingletonType<IOnlineLicensingService, OnlineLicensingService>(false);
      mainServices.RegisterSingletonType<IProductsService, ProductsService>(false);
      mainServices.RegisterSingletonType<IProductLicensingService, ProductLicensingService>(false);
      mainServices.RegisterSingletonType<IPlatformEventPublisher, PlatformEventPublisher>(false);
      mainServices.RegisterSingletonType<IMetricsDataRepository, MetricsDataRepository>(false);
      mainServices.RegisterSingletonType<IMetricsProvider, MetricsProvider>(false);
      mainServices.RegisterSingletonType<IAlloyProvisioningService, AlloyProvisioningService>(false);
    }
    public IServiceLocator Locator => ServiceLocator.Current;
  }
}
