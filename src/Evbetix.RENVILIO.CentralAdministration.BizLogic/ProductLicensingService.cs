/*
 * Activates, stores and checks product licences. Only a licence that validates as Licensed is
 * stored, and a stored licence is validated again each time it is read, so an expired one stops
 * counting without being removed.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts;
using Evbetix.RENVILIO.Common.Attributes;
using Evbetix.RENVILIO.Common.DataContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;
using Matrix42.Logging.Contracts;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic
{
    public class ProductLicensingService : IProductLicensingService
    {
        private readonly ILog logger = LogFactory.GetLog(typeof(ProductLicensingService));

        public LicensingStatus ActivateLicense(Guid productID, string license)
        {
            var parsed = License.Deserialize(license);
            if (parsed == null)
                return LicensingStatus.Malformed;

            var status = parsed.Validate(productID, logger);
            if (status == LicensingStatus.Licensed)
                LicensingStore.Update(store => store.Licenses[productID] = license);
            return status;
        }

        public bool IsLicensed(Guid productID)
        {
            return GetLicense(productID)?.Status == LicensingStatus.Licensed;
        }

        /// <summary>
        /// Whether the product of the calling assembly is licensed: a free product always is, a
        /// product named by EvbetixProductAttribute as its licence says, any other assembly not.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsLicensed()
        {
            var assembly = Assembly.GetCallingAssembly();
            if (FreeEvbetixProductAttribute.GetEvbetixProduct(assembly) != null)
                return true;

            var product = EvbetixProductAttribute.GetEvbetixProduct(assembly);
            return product != null && Guid.TryParse(product.ProductID, out var productID) && IsLicensed(productID);
        }

        public ProductLicense GetLicense(Guid productID)
        {
            if (!LicensingStore.Read().Licenses.TryGetValue(productID, out var text))
                return null;

            var license = License.Deserialize(text);
            if (license == null)
                return null;

            license.LicensingStatus = license.Validate(productID, logger);
            return new ProductLicense
            {
                Status = license.LicensingStatus,
                ExpirationDate = license.ValidUntil,
                IssuedDate = license.IssueDate,
                License = text,
                Product = license.Product
            };
        }
    }
}
