/*
 * Names a required product by Guid and display name, along with the lowest version that satisfies
 * it.
 */
using Newtonsoft.Json;
using System;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    public class ProductDependency
    {
        /// <summary>
        /// The uniqie ID of the product
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public Guid ProductID { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string ProductName { get; set; }

        /// <summary>
        /// Kept as a string; nothing here parses it, so callers must compare versions themselves.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string MinimumVersion { get; set; }
    }
}
