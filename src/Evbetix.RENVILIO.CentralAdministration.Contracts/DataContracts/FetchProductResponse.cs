/*
 * Response body with the client's registration state, a registration token, the product list and
 * server-side switches for development, testing, customer, downloads, unowned products and terms
 * versions. Every property is marked to be written even when null or default, so a JSON reader
 * always finds each key. For example, it sees "DisableDownloads": false rather than a missing
 * field, and "RegistrationToken": null rather than no token key.
 */
using Evbetix.RENVILIO.Common.DataContracts;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    public class FetchProductResponse
    {
        /// <summary>
        /// What is the state of the client.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public RegistrationState State { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string RegistrationToken { get; set; }

        /// <summary>
        /// A List here, while GetMyProductsResponse uses an array; both serialize to the same JSON
        /// array, so either shape reads the other's output.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public List<Product> Products { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public bool IsDevelopment { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public bool IsTesting { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public bool HasCustomer { get; set; }

        /// <summary>
        /// If true, all downloads are disabled.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public bool DisableDownloads { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public bool ShowUnownedProducts { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public int TermsVersion { get; set; }

        /// <summary>
        /// Unlike TermsVersion this is nullable, so "no version accepted" travels as JSON null and
        /// stays distinct from an accepted version 0.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public int? AcceptedTermsVersion { get; set; }
    }
}
