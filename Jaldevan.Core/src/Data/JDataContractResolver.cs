/*
 * Newtonsoft contract resolver used when saving JData. It orders properties from the most basic
 * declaring class to the most derived, alphabetically within each class, and leaves out properties
 * that cannot be written. One shared instance is created by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;

namespace Jaldevan.Core.Data
{
	/// <summary>Defines how JSON property names are resolved.</summary>
	public class JDataContractResolver : DefaultContractResolver
	{
		protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
		{
			IList<JsonProperty> props = base.CreateProperties(type, memberSerialization);

			if (props != null)
			{
				// The sort key counts types from the declaring type up to object. For example,
				// JData counts 2 and a direct subclass 3, so base-class properties come first.
				List<JsonProperty> allProps = props
					.OrderBy(p => p.DeclaringType.BaseTypesAndSelf().Count())
					.ThenBy(p => p.PropertyName).ToList();

				// Properties without a usable setter, such as IsUpgraded, are left out of the
				// output.
				foreach (var prop in allProps)
					prop.Ignored = !prop.Writable;

				return allProps;
			}

			return props;
		}

		private static JDataContractResolver instance;

		static JDataContractResolver()
		{
			instance = new JDataContractResolver();
		}

		public static JDataContractResolver Instance
		{
			get { return instance; }
		}
	}



	public static class TypeExtensions
	{
		/// <summary>
		/// Yields the type, then each base type in turn until BaseType is null.
		/// </summary>
		public static IEnumerable<Type> BaseTypesAndSelf(this Type type)
		{
			while (type != null)
			{
				yield return type;
				type = type.BaseType;
			}
		}
	}
}
