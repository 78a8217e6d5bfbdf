/*
 * Lists the installed products from the platform's product class, and hands the obsolete
 * licensing members on to the product licensing service.
 */
using Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring;
using Evbetix.RENVILIO.Common.DataContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;
using System;
using System.Data;
using System.Linq;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic
{
    public class ProductsService : IProductsService
    {
        private readonly IProductLicensingService productLicensingService;

        public ProductsService(IProductLicensingService productLicensingService)
        {
            this.productLicensingService = productLicensingService;
        }

        /// <summary>
        /// Reads every row of the product class on each call and keeps nothing cached. A null ID
        /// makes Field&lt;Guid&gt; throw.
        /// </summary>
        public Product[] GetProducts()
        {
            return MetricsDataRepository.Load("EVBETIXProductClassBase", "ID, Name", "1=1").AsEnumerable()
                .Select(row => new Product { ID = row.Field<Guid>("ID"), Name = row.Field<string>("Name") })
                .ToArray();
        }

        public Product GetProduct(Guid productID)
        {
            // Loads the whole list again and returns the first product with the given ID, or null
            // if none has it.
            return GetProducts().FirstOrDefault(p => p.ID == productID);
        }

        /// <summary>
        /// This member and ActivateLicense pass straight through to the product licensing service,
        /// so stored licences behave the same through either service.
        /// </summary>
        public bool IsLicensed(Guid productID)
        {
            return productLicensingService.IsLicensed(productID);
        }

        public LicensingStatus ActivateLicense(Guid productID, string license)
        {
            return productLicensingService.ActivateLicense(productID, license);
        }
    }
}
