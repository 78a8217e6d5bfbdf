/*
 * Renews product licences during a maintenance run. The constructor builds one
 * ProductLicensingService and shares it with ProductsService and OnlineLicensingService. Activate
 * checks connectivity and matches the installed products against the online product list. For each
 * match that has no licence or whose licence expires within seven days, it fetches a new one.
 * Async calls are waited on synchronously.
 */
using System;
using System.Linq;

using Matrix42.Engines;
using Matrix42.Engines.Contracts.DataContracts;
using Matrix42.Logging.Contracts;
using Matrix42.Hosting.Contracts;
using Matrix42.Hosting.Contracts.DependencyResolver;

using Evbetix.RENVILIO.CentralAdministration.BizLogic;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts;
using System.Threading.Tasks;

namespace Evbetix.RENVILIO.CentralAdministration.Engine
{
  public class MaintenanceWorker : WorkerEngine<DTO>
  {
    private ILog logger;
    private OnlineLicensingService onlineLicensingService;
    private ProductsService productsService;
    private ProductLicensingService productLicensingService;

    public MaintenanceWorker()
    {
      logger = LogFactory.GetLog(typeof(MaintenanceWorker));

      productLicensingService = new ProductLicensingService();
      productsService = new ProductsService(productLicensingService);
      // Stays null when the locator throws, so OnlineLicensingService is still built, only without
      // a resolver.
      IDependencyResolver dependencyResolver = null;
      try
      {
        dependencyResolver = EvbetixServiceLocator.Instance.Locator.GetInstance<IDependencyResolver>();
      }
      catch (Exception ex) { logger.Debug("No dependency resolver available to the maintenance worker.", ex); }
      onlineLicensingService = new OnlineLicensingService(productsService, productLicensingService, dependencyResolver);
    }

    
    public override void Activate(DTO activationParms)
    {
      var online = onlineLicensingService.IsOnline();
      // IsOnline returns a nullable, and null counts as offline, so nothing happens.
      if (online.HasValue && online.Value)
      {
        var products = productsService.GetProducts();

        var onlineProductsTask = onlineLicensingService.GetOnlineProducts(products);
        onlineProductsTask.ConfigureAwait(false);
        // Result blocks this worker thread until the online list arrives.
        var onlineProducts = onlineProductsTask.Result;
        
        if (onlineProducts?.Products != null)
        {
          if (onlineProducts.State == OnlineState.Connected)
          {
            foreach (var product in products)
            {
              // Only installed products whose ID also appears in the online list are checked; the
              // rest are skipped.
              var currentProduct = onlineProducts.Products.Where(p => p.ID == product.ID).FirstOrDefault();
              if (currentProduct != null)
              {
                var productLicense = productLicensingService.GetLicense(product.ID);
                // Example: a licence expiring in 5 days falls before now plus 7 days and is
                // refetched, while one expiring in 10 days is kept.
                if (productLicense == null || productLicense.ExpirationDate < DateTime.Now.AddDays(7))
                {
                  var fetchLicenseTask = onlineLicensingService.FetchLicense(product.ID);
                  fetchLicenseTask.ConfigureAwait(false);
                  var result = fetchLicenseTask.Result;
                }
              }
            }
          }
        }
      }
    }
    
  }
}
