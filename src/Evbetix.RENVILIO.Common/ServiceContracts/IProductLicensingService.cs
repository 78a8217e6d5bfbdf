/*
 * Contract for checking, activating and reading product licenses by product ID, plus a
 * parameterless IsLicensed overload.
 */
using Evbetix.RENVILIO.Common.DataContracts;
using System;

namespace Evbetix.RENVILIO.Common.ServiceContracts
{
	public interface IProductLicensingService
	{
		bool IsLicensed(Guid productID);

		bool IsLicensed();

		LicensingStatus ActivateLicense(Guid productID, string license);

		ProductLicense GetLicense(Guid productID);
	}
}
