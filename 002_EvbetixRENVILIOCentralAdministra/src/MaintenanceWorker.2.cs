using System.Linq;
using Matrix42.Common;
using Matrix42.Hosting.Contracts;
using Microsoft.Practices.ServiceLocation;
using Evbetix.RENVILIO.CentralAdministration.BizLogic;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;
using update4u.SPS.Engines;

namespace Evbetix.RENVILIO.CentralAdministration.Engine
{
    public class MaintenanceWorker : EngineWorker
    {
        private ILog logger;
        private OnlineLicensingService onlineLicensingService;
        private ProductsService productsService;
        private ProductLicensingService productLicensingService;

        public MaintenanceWorker()
        {
            var dependencyResolver = ServiceLocator.Current.GetInstance<IDependencyResolver>();
            logger = dependencyResolver.Get<ILog>();

            productLicensingService = new ProductLicensingService(logger);
            productsService = new ProductsService(logger, productLicensingService);
            onlineLicensingService = new OnlineLicensingService(logger, productsService, productLicensingService);
        }

        public override void Activate(DTO activationParms)
        {
            var isOnline = onlineLicensingService.IsOnline();
            if (isOnline == null || isOnline.Value == false)
            {
                return;
            }

            var products = productsService.GetProducts();
            var onlineProducts = onlineLicensingService.GetOnlineProducts(products).Result;
            if (onlineProducts?.Products == null || onlineProducts.State != Contracts.DataContracts.OnlineState.Okay)
            {
                return;
            }

            foreach (var product in products)
            {
                var onlineProduct = onlineProducts.Products.Where(p => p.ID == product.ID).FirstOrDefault();
                if (onlineProduct == null)
                {
                    continue;
                }

                var license = productLicensingService.GetLicense(product.ID);
                if (license == null || (license.ExpirationDate != null && license.ExpirationDate < System.DateTime.Now.AddDays(7)))
                {
                    var fetchLicenseResult = onlineLicensingService.FetchLicense(product.ID).Result;
                }
            }
        }
    }
}
