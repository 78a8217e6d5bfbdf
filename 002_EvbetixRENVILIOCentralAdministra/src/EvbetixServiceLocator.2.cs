using Evbetix.RENVILIO.CentralAdministration.BizLogic;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;
using Microsoft.Practices.ServiceLocation;
using Matrix42.Hosting.Contracts;

namespace Evbetix.RENVILIO.CentralAdministration.Engine
{
    public class EvbetixServiceLocator
    {
        private static EvbetixServiceLocator instance;
        public static EvbetixServiceLocator Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new EvbetixServiceLocator();
                }
                return instance;
            }
        }

        public IServiceLocator Locator
        {
            get
            {
                return ServiceLocator.Current;
            }
        }

        private EvbetixServiceLocator()
        {
            var dependencyContainer = ServiceLocator.Current.GetInstance<IDependencyContainer>();

            dependencyContainer.RegisterSingletonType<IOnlineLicensingService, OnlineLicensingService>(false);
            dependencyContainer.RegisterSingletonType<IProductsService, ProductsService>(false);
            dependencyContainer.RegisterSingletonType<IProductLicensingService, ProductLicensingService>(false);
        }

    }
}
