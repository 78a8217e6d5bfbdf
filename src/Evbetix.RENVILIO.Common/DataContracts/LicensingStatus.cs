/*
 * Lists the outcomes a license check or activation can report; Unknown is the zero default.
 */
namespace Evbetix.RENVILIO.Common.DataContracts
{
	public enum LicensingStatus
	{
		Unknown = 0,
		Valid,
		InvalidTarget,
		Invalid,
		Expired,
		Malformed,
        InvalidProduct,
		Licensed,
		NotLicensedToThisDevice,
		DownloadKeyDownloadError
	}
}
