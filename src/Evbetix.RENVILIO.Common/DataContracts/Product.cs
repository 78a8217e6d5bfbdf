/*
 * An installed product's ID and name. Both are always written to the JSON, even when the name is
 * null or the ID is an empty Guid.
 */
using Newtonsoft.Json;
using System;

namespace Evbetix.RENVILIO.Common.DataContracts
{
	public class Product
	{
		[JsonProperty(NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include)]
		public Guid ID { get; set; }

		[JsonProperty(NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include)]
		public string Name { get; set; }
	}
}
