/*
 * Exposes licensing operations over HTTP by handing each request straight to one of three injected
 * services: product lookup, per-product licence state and activation, and online registration. The
 * controller keeps no state beyond those service references, so every result comes from the
 * services. The single-product lookup and the product list run while an unpersonalized security
 * context from the service locator is held open; the other routes call their service without one.
 * The development and test checks both fetch the full product response and return just one flag
 * from it.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts;
using Evbetix.RENVILIO.Common.DataContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;
using Matrix42.Hosting.Contracts.DependencyResolver;
using Matrix42.Persistence.Contracts;
using Matrix42.Services.Description.Contracts;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace Evbetix.RENVILIO.CentralAdministration.Services
{
    [RoutePrefix("api/Evbetix/Licensing")]
    public class EvbetixLicensingController : ApiController
    {
        IProductsService productsService;
        IProductLicensingService productLicensingService;
        IOnlineLicensingService onlineLicensingService;

        public EvbetixLicensingController(IProductsService productsService, IProductLicensingService productLicensingService, IOnlineLicensingService onlineLicensingService)
        {
            this.productsService = productsService;
            this.onlineLicensingService = onlineLicensingService;
            this.productLicensingService = productLicensingService;
        }


        [HttpGet]
        [Route("Product/{productID}")]
        public Product GetProduct(Guid productID)
        {
            // The context is disposed as soon as GetProduct returns, so the lookup is the only
            // work done under it.
            using (var c = ServiceLocator.Current.GetInstance<IUnpersonalizedSecurityContext>())
            {
                return productsService.GetProduct(productID);
            }
        }

        /// <summary>
        /// Returns whether the product is licensed.
        /// </summary>
        [HttpGet]
        [Route("Product/{productID}/state")]
        public bool IsLicensed(Guid productID)
        {
            return productLicensingService.IsLicensed(productID);
        }

        /// <summary>
        /// Returns License Status.
        /// </summary>
        [HttpGet]
        [Route("ActivateLicense")]
        public LicensingStatus ActivateLicense(String license, Guid productID)
        {
            // Arguments go to the service product first, licence second; both arrive from the
            // query string of a GET request.
            return productLicensingService.ActivateLicense(productID, license);
        }

        /// <summary>
        /// Returns a list of available products.
        /// </summary>
        [HttpGet]
        [Route("Products")]
        [ServiceReturnType( typeof(FetchProductResponse) )]
        public async Task<FetchProductResponse> FetchProducts()
        {
            using (var c = ServiceLocator.Current.GetInstance<IUnpersonalizedSecurityContext>())
            {
                // Awaiting inside the using block keeps the context alive until the fetch task
                // finishes; returning the task without awaiting would dispose the context before
                // the fetch completes.
                return await onlineLicensingService.FetchProducts();
            }
        }


        [HttpGet]
        [Route("GoOffline")]
        public void GoOffline ()
        {
            // This route and DeleteRegistrationState write the same offline state and differ only
            // in the value: 1 here, null there.
            onlineLicensingService.SetOfflineState(1);
        }

        [HttpPost]
        [Route("Register")]
        public Task<bool> Register(RegisterRequest request)
        {
            return onlineLicensingService.Register(request);
        }


        [HttpGet]
        [Route("DeleteRegistrationState")]
        public void DeleteRegistrationState()
        {
            // Same call as GoOffline, with null in place of 1.
            onlineLicensingService.SetOfflineState(null);
        }

        [HttpGet]
        [Route("ResetRegistration")]
        public void ResetRegistration()
        {
            onlineLicensingService.ResetRegistration();
        }

        [HttpGet]
        [Route("IsDevSystem")]
        [ServiceReturnType(typeof(bool))]
        public async Task<bool> IsDevSystem()
        {
            // A full product fetch is done just to read one flag; IsTestSystem does the same to
            // read IsTesting.
            var fpr = await onlineLicensingService.FetchProducts();
            return fpr.IsDevelopment;
        }

        [HttpGet]
        [Route("IsTestSystem")]
        [ServiceReturnType(typeof(bool))]
        public async Task<bool> IsTestSystem()
        {
            var fpr = await onlineLicensingService.FetchProducts();
            return fpr.IsTesting;
        }

        [HttpPost]
        [Route("AcceptTerms")]
        public Task AcceptTerms(int termsVersion)
        {
            // termsVersion is a simple type, so Web API binds it from the query string even on
            // this POST.
            return onlineLicensingService.AcceptTerms(termsVersion);
        }

        [HttpGet]
        [Route("UserTypes")]
        public bool CheckUserTypes()
        {
            return onlineLicensingService.CheckUserTypes();
        }
    }
}
