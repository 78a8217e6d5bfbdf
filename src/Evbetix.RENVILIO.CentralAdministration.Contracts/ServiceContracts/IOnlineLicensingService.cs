/*
 * The contract for online licensing. It does not declare IsOnline, GetOnlineProducts or
 * FetchLicense, so code holding only this interface cannot call them.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts;
using System.Threading.Tasks;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts
{
    public interface IOnlineLicensingService
    {
        Task<FetchProductResponse> FetchProducts();

        void SetOfflineState(int? offlineState);

        Task<bool> Register(RegisterRequest request);

        void ResetRegistration();

        Task AcceptTerms(int termsVersion);

        bool CheckUserTypes();
    }
}
