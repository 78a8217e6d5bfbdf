/*
 * Holds the license record for one product, serialized with Json.NET so that every property is
 * always written, even when it is null or default.
 */
using Newtonsoft.Json;
using System;

namespace Evbetix.RENVILIO.Common.DataContracts
{
	public class ProductLicense
	{
		/// <summary>
		/// With DefaultValueHandling.Include, an unset Status is written as Unknown rather than
		/// dropped.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include)]
		public LicensingStatus Status { get; set; }

		/// <summary>
		/// A date that is not known serializes as JSON null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include)]
		public DateTime? ExpirationDate { get; set; }

		[JsonProperty(NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include)]
		public DateTime? IssuedDate { get; set; }

		[JsonProperty(NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include)]
		public string License { get; set; }

		[JsonProperty(NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include)]
		public Guid Product { get; set; }
	}
}
