/*
 * Assembly-level markers: one tags an assembly with a product ID string, the other marks it as
 * free. Each has a static lookup that reads its attribute from a given assembly and returns null
 * when the attribute is absent.
 */
using System;
using System.Reflection;

namespace Evbetix.RENVILIO.Common.Attributes
{
	[AttributeUsage(AttributeTargets.Assembly)]
	public class EvbetixProductAttribute : Attribute
	{
		public string ProductID;

		public EvbetixProductAttribute(string productID)
		{
			ProductID = productID;
		}

		public static EvbetixProductAttribute GetEvbetixProduct(Assembly assembly)
		{
			return assembly.GetCustomAttribute<EvbetixProductAttribute>();
		}
	}

	[AttributeUsage(AttributeTargets.Assembly)]
	public class FreeEvbetixProductAttribute : Attribute
	{
        public static FreeEvbetixProductAttribute GetEvbetixProduct(Assembly assembly)
        {
            return assembly.GetCustomAttribute<FreeEvbetixProductAttribute>();
        }
    }
}
