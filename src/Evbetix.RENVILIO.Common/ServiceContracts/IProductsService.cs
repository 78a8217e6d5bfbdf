/*
 * Older product contract that remains usable only for GetProduct. Its IsLicensed and
 * ActivateLicense are marked obsolete as errors, so any call to them fails to compile.
 */
using Evbetix.RENVILIO.Common.DataContracts;
using System;

namespace Evbetix.RENVILIO.Common.ServiceContracts
{
	[Obsolete("Please use IProductLicensingService")]
	public interface IProductsService
	{
		Product GetProduct(Guid productID);

		[Obsolete("Please use IProductLicensingService.IsLicensed", true)]
		bool IsLicensed(Guid productID);

		[Obsolete("Please use IProductLicensingService.ActivateLicense", true)]
		LicensingStatus ActivateLicense(Guid productID, string license);
	}
}
