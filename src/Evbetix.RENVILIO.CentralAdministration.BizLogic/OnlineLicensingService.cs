/*
 * Talks JSON over HTTP to the licence server whose base URL the setting Evbetix.LicenseServerUrl
 * names, and keeps the registration state in the licensing store. Each request carries a
 * GetMyProductsRequest about this installation, and the registration token as a bearer token once
 * there is one. A refusal or an unreachable server is logged and turned into each member's own
 * result; it never reaches the caller as an exception.
 */
using Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts;
using Evbetix.RENVILIO.Common.DataContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;
using Matrix42.Hosting.Contracts;
using Matrix42.Logging.Contracts;
using Matrix42.Persistence.Contracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic
{
    /// <summary>
    /// Every server call goes through PostAsync, which takes the licensing store as the caller read
    /// it and uses it only for the bearer token. Each member reads the store before its request and
    /// updates it only after the server answers with success. A refused or failed call therefore
    /// leaves the stored token, offline state and terms version as they were.
    /// </summary>
    public class OnlineLicensingService : IOnlineLicensingService
    {
        /// <summary>
        /// One client is shared by all instances and requests. The token is set on each request
        /// message rather than on the client's default headers, so the client itself holds no
        /// per-installation state.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly ILog logger = LogFactory.GetLog(typeof(OnlineLicensingService));
        /// <summary>
        /// Used only by the parameterless BuildRequest, so that every request lists the products
        /// installed at that moment.
        /// </summary>
        private readonly ProductsService productsService;
        /// <summary>
        /// Activates and stores the licence text that FetchLicense downloads.
        /// </summary>
        private readonly IProductLicensingService productLicensingService;
        /// <summary>
        /// May be null: CheckUserTypes then opens no security context, because using on a null
        /// value is allowed and disposes nothing.
        /// </summary>
        private readonly IDependencyResolver dependencyResolver;

        public OnlineLicensingService(ProductsService productsService, IProductLicensingService productLicensingService, IDependencyResolver dependencyResolver)
        {
            this.productsService = productsService;
            this.productLicensingService = productLicensingService;
            this.dependencyResolver = dependencyResolver;
        }

        /// <summary>
        /// Null while neither going offline nor registering was chosen, false when offline, true
        /// when registered and not offline.
        /// </summary>
        public bool? IsOnline()
        {
            // OfflineState 1 outranks the token. With OfflineState 1 and a token present this
            // returns false; with OfflineState null or 0 and no token it returns null.
            var store = LicensingStore.Read();
            if (store.OfflineState == 1)
                return false;
            return store.RegistrationToken != null ? true : (bool?)null;
        }

        public async Task<FetchProductResponse> FetchProducts()
        {
            var store = LicensingStore.Read();
            // Starts with an empty list, so an offline installation, or a failed request, still
            // gets a non-null product list.
            var response = new FetchProductResponse { Products = new List<Product>() };
            if (store.OfflineState != 1)
            {
                try
                {
                    // If PostAsync throws, the empty default response is kept and only the local
                    // fields below are filled in.
                    response = await PostAsync<FetchProductResponse>("FetchProducts", BuildRequest(), store).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    logger.Error("Could not fetch the products from the licence server.", ex);
                }
            }
            // These three fields always come from the local store, overwriting whatever the
            // server's answer held for them.
            response.State = StateOf(store);
            response.RegistrationToken = store.RegistrationToken;
            response.AcceptedTermsVersion = store.AcceptedTermsVersion;
            return response;
        }

        /// <summary>
        /// Any number is stored, but only 1 counts as offline in IsOnline and StateOf; null, 0 or 2
        /// all behave as not offline. The token is left alone, so clearing the offline state of a
        /// registered installation makes it Registered again.
        /// </summary>
        public void SetOfflineState(int? offlineState)
        {
            LicensingStore.Update(store => store.OfflineState = offlineState);
        }

        public async Task<bool> Register(RegisterRequest request)
        {
            try
            {
                var body = new { Registration = request, Installation = BuildRequest() };
                // A token that is already stored is sent along, so a repeated registration goes
                // out with the old bearer token.
                var token = await PostAsync<string>("Register", body, LicensingStore.Read()).ConfigureAwait(false);
                // The new token replaces the old one and the offline choice is cleared, so StateOf
                // now gives Registered.
                LicensingStore.Update(store =>
                {
                    store.RegistrationToken = token;
                    store.OfflineState = null;
                });
                return true;
            }
            catch (HttpRequestException ex)
            {
                logger.Error("The licence server did not register this installation.", ex);
                return false;
            }
        }

        public void ResetRegistration()
        {
            // Only the token is cleared. An installation with OfflineState 1 stays Offline; any
            // other becomes Unregistered, and later requests carry no Authorization header.
            LicensingStore.Update(store => store.RegistrationToken = null);
        }

        /// <summary>
        /// The returned task completes normally whether or not the server took the version. The
        /// stored version changes only on success, so FetchProducts' AcceptedTermsVersion shows
        /// which version actually counts.
        /// </summary>
        public async Task AcceptTerms(int termsVersion)
        {
            try
            {
                var body = new { TermsVersion = termsVersion, Installation = BuildRequest() };
                // The answer body is parsed into an object and discarded; only the success status
                // matters here.
                await PostAsync<object>("AcceptTerms", body, LicensingStore.Read()).ConfigureAwait(false);
                LicensingStore.Update(store => store.AcceptedTermsVersion = termsVersion);
            }
            catch (HttpRequestException ex)
            {
                logger.Error("The licence server did not take the accepted terms version " + termsVersion + ".", ex);
            }
        }

        /// <summary>
        /// Whether every user type code of the platform's users is one that Usertype names. It
        /// reads the column UserType of the data layer class SPSUserClassBase; users without a
        /// type are passed over.
        /// </summary>
        public bool CheckUserTypes()
        {
            // The user query runs while the resolved security context is open, and the context is
            // disposed when the result has been computed.
            using (dependencyResolver?.Get<IUnpersonalizedSecurityContext>())
            {
                // The condition 1=1 loads every row. A table with no rows, or only rows whose type
                // is null, gives true; a single undefined code gives false.
                return MetricsDataRepository.Load("SPSUserClassBase", "UserType", "1=1").AsEnumerable()
                    .Select(row => row.Field<int?>("UserType"))
                    .Where(code => code.HasValue)
                    .All(code => Enum.IsDefined(typeof(GetMyProductsRequest.Usertype), code.Value));
            }
        }

        /// <summary>
        /// InstalledProducts is built from the products passed in, not from productsService. The
        /// result's State is Connected or Refused, never Unknown.
        /// </summary>
        public async Task<OnlineProducts> GetOnlineProducts(IEnumerable<Product> products)
        {
            try
            {
                var answer = await PostAsync<GetMyProductsResponse>("GetMyProducts", BuildRequest(products), LicensingStore.Read()).ConfigureAwait(false);
                return new OnlineProducts
                {
                    Products = answer.Products,
                    IsDevelopment = answer.IsDevelopment,
                    IsTesting = answer.IsTesting,
                    HasCustomer = answer.HasCustomer,
                    State = OnlineState.Connected
                };
            }
            catch (HttpRequestException ex)
            {
                logger.Error("Could not get the online products from the licence server.", ex);
                return new OnlineProducts { State = OnlineState.Refused };
            }
        }

        /// <summary>Downloads the product's licence and activates it.</summary>
        public async Task<LicensingStatus> FetchLicense(Guid productID)
        {
            try
            {
                var body = new { Product = productID, Installation = BuildRequest() };
                // The licence text is handed to ActivateLicense, whose status is returned as it
                // is. A licence that does not validate is reported with its own status (for
                // example Malformed) and is not stored. Only a failed download gives
                // DownloadKeyDownloadError.
                var license = await PostAsync<string>("FetchLicense", body, LicensingStore.Read()).ConfigureAwait(false);
                return productLicensingService.ActivateLicense(productID, license);
            }
            catch (HttpRequestException ex)
            {
                logger.Error("Could not download the licence of product " + productID + ".", ex);
                return LicensingStatus.DownloadKeyDownloadError;
            }
        }

        /// <summary>
        /// Follows the same precedence as IsOnline. The case where IsOnline returns null maps to
        /// Unregistered here.
        /// </summary>
        private static RegistrationState StateOf(LicensingStore store)
        {
            if (store.OfflineState == 1)
                return RegistrationState.Offline;
            return store.RegistrationToken != null ? RegistrationState.Registered : RegistrationState.Unregistered;
        }

        /// <summary>
        /// Loads the product table again for every request.
        /// </summary>
        private GetMyProductsRequest BuildRequest() => BuildRequest(productsService.GetProducts());

        /// <summary>
        /// ToDictionary throws ArgumentException before any request is sent if two products share
        /// an ID; product names may be null.
        /// </summary>
        private static GetMyProductsRequest BuildRequest(IEnumerable<Product> products)
        {
            return new GetMyProductsRequest
            {
                InstalledProducts = products.ToDictionary(p => p.ID, p => p.Name),
                MachineName = Environment.MachineName
            };
        }

        private static async Task<T> PostAsync<T>(string path, object body, LicensingStore store)
        {
            // The setting is read on every call. A missing or malformed setting makes the Uri
            // constructor throw before anything is sent.
            var serverUrl = new Uri(ConfigurationManager.AppSettings["Evbetix.LicenseServerUrl"]);
            // A path is resolved relative to the base URL as for any Uri. When the base ends in a
            // slash, the path is appended to it; when it does not, the path replaces the base's
            // last segment.
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(serverUrl, path))
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            // No header is sent before registration, so a first Register call goes out
            // unauthenticated.
            if (store.RegistrationToken != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", store.RegistrationToken);

            using (var response = await Http.SendAsync(request).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Any non-success status becomes an HttpRequestException naming the path, the
                // numeric code and the reason. For example, a 401 answer to Register becomes
                // "refused Register: 401 Unauthorized", and Register then returns false.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"The licence server refused {path}: {(int)response.StatusCode} {response.ReasonPhrase}");
                // The body is parsed as JSON, so a token or licence requested as a string must
                // arrive as a quoted JSON string.
                return JsonConvert.DeserializeObject<T>(text);
            }
        }
    }
}
