/*
 * Parameterless assembly-level marker attribute with a lookup helper; its error-level Obsolete
 * mark stops any use from compiling and points to the Common.Attributes replacement.
 */
using System;
using System.Reflection;
using Evbetix.RENVILIO.Common.Attributes;

namespace Evbetix.RENVILIO.Licensing.API
{
	[Obsolete("Please use Evbetix.RENVILIO.Common.Attributes.FreeProductAttribute", true)]
	[AttributeUsage(AttributeTargets.Assembly)]
	public class FreeEvbetixProductAttribute : Attribute
	{
		/// <summary>
		/// Returns null when the assembly does not carry the marker.
		/// </summary>
		public static FreeEvbetixProductAttribute GetEvbetixProduct(Assembly assembly)
		{
			return (FreeEvbetixProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(FreeEvbetixProductAttribute));
		}

#pragma warning disable CS0612 // Type or member is obsolete
		public FreeEvbetixProductAttribute()
#pragma warning restore CS0612 // Type or member is obsolete
		{
		}
	}
}
