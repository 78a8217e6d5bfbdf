/*
 * Assembly-level attribute holding product and sub-product identifiers; its error-level Obsolete
 * mark makes any use fail to compile and points to the Common.Attributes replacement.
 */
using System;
using System.Reflection;
using Evbetix.RENVILIO.Common.Attributes;

namespace Evbetix.RENVILIO.Licensing.API
{
	[Obsolete("Please use Evbetix.RENVILIO.Common.Attributes.EvbetixProductAttribute", true)]
	[AttributeUsage(AttributeTargets.Assembly)]
	public class EvbetixProductAttribute : Attribute
	{
		public string ProductID;
		public string SubProductID;

		public EvbetixProductAttribute(string productID, string subProductID)
		{
			ProductID = productID;
			SubProductID = subProductID;
		}

		public static EvbetixProductAttribute GetEvbetixProduct(Assembly assembly)
		{
			// Yields null when the assembly carries no such attribute, so callers must check
			// before reading the identifiers.
			return (EvbetixProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(EvbetixProductAttribute));
		}
	}
}
