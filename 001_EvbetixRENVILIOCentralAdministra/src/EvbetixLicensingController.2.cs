using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts;
using Evbetix.RENVILIO.Common.DataContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;
using System;
using System.Web.Http;
using Matrix42.Services.Description.Contracts;
using System.Threading.Tasks;

namespace Evbetix.RENVILIO.CentralAdministration.Services
{
    [RoutePrefix("api/Evbetix/Licensing")]
    public class EvbetixLicensingController : ApiController
    {
        private IProductsService productsService;
        private IProductLicensingService productLicensingService;
        private IOnlineLicensingService onlineLicensingService;

        public EvbetixLicensingController(IProductsService productsService, IProductLicensingService productLicensingService, IOnlineLicensingService onlineLicensingService)
        {
            this.productsService = productsService;
            this.onlineLicensingService = onlineLicensingService;
            this.productLicensingService = productLicensingService;
        }

        [HttpGet]
        [Route("Product/{productID}")]
        public Product GetProduct(Guid productID) => productsService.GetProduct(productID);

        [HttpGet]
        [Route("Product/{productID}/state")]
        public bool IsLicensed(Guid productID) => productLicensingService.IsLicensed(productID);

        [HttpGet]
        [Route("ActivateLicense")]
        public LicensingStatus ActivateLicense(string license, Guid productID) => productLicensingService.ActivateLicense(productID, license);

        [HttpGet]
        [Route("Products")]
        [ServiceReturnType(typeof(FetchProductResponse))]
        public async Task<FetchProductResponse> FetchProducts() => await onlineLicensingService.FetchProducts();

        [HttpGet]
        [Route("GoOffline")]
        public void GoOffline() => onlineLicensingService.SetOfflineState(1);

        [HttpPost]
        [Route("Register")]
        public Task<bool> Register(RegisterRequest request) => onlineLicensingService.Register(request);        

        [HttpGet]
        [Route("DeleteRegistrationState")]
        public void DeleteRegistrationState() => onlineLicensingService.SetOfflineState(null);

        [HttpGet]
        [Route("ResetRegistration")]
        public void ResetRegistration() => onlineLicensingService.ResetRegistration();

        [HttpGet]
        [Route("IsDevSystem")]
        [ServiceReturnType(typeof(bool))]
        public async Task<bool> IsDevSystem() => (await onlineLicensingService.FetchProducts()).IsDevelopment;

        [HttpGet]
        [Route("IsTestSystem")]
        [ServiceReturnType(typeof(bool))]
        public async Task<bool> IsTestSystem() => (await onlineLicensingService.FetchProducts()).IsTesting;
    }
}
