/*
 * Describes one feature or component within an owned product: its identity, name, description, a
 * SubProductType, and a priority that decides which configuration wins when several override each
 * other.
 */
using Newtonsoft.Json;
using System;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    /// <summary>
    /// Lower numbers win, so priority 0 beats priority 2 when two configurations set the same
    /// thing. Priority is a non-nullable int, so an unset value is written and read as 0, which is
    /// the highest priority. Missing data therefore ranks first, not last.
    /// </summary>
    public class SubProduct
    {
        /// <summary>
        /// The unique ID of the product
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public Guid ID { get; set; }

        /// <summary>
        /// Name of the product
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string Name { get; set; }

        /// <summary>
        /// Description of the product
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string Description { get; set; }

        /// <summary>
        /// Type of the subproduct
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public SubProductType Type { get; set; }

        /// <summary>
        /// The priority of the feature, 0 is the highest, the priority defines which settings should be used if two or more configurations override each other
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public int Priority { get; set; }
    }
}
