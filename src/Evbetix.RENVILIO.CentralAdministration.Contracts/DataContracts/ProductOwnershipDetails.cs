/*
 * Records a subscription's ownership: an Expired flag, a validity window from ValidFrom to
 * ValidUntil, and the sub-products it includes. Expired is stored, not computed from ValidUntil,
 * so the two can disagree unless the sender keeps them in step.
 */
using Newtonsoft.Json;
using System;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    public class ProductOwnershipDetails
    {
        /// <summary>
        /// True if the subscription has expired, otherwise false
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public bool Expired { get; set; }

        /// <summary>
        /// When the subscription should be considered valid
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public DateTime ValidFrom { get; set; }

        /// <summary>
        /// Unitil when the subscription should be considered valid
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public DateTime ValidUntil { get; set; }

        /// <summary>
        /// Starts as an empty array, so a new instance never exposes null. An explicit JSON null in
        /// the input still overwrites it with null, because null values are included.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public SubProduct[] SubProducts { get; set; } = new SubProduct[0];
    }
}
