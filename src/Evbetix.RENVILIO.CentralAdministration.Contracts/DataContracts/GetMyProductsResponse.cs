/*
 * Response that lists products as an array, plus development, testing and customer flags. Every
 * property is always written, so a false flag appears explicitly in JSON; OnlineProducts extends
 * this type with a state.
 */
using Evbetix.RENVILIO.Common.DataContracts;
using Newtonsoft.Json;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    public class GetMyProductsResponse
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public Product[] Products { get; set; }


        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public bool IsDevelopment { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public bool IsTesting { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public bool HasCustomer { get; set; }
    }
}
