/*
 * Extension that returns the DescriptionAttribute text on an enum member, or null when the value
 * matches no named member or the member has no such attribute.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Jaldevan.Core.License
{
	public static class EnumHelpers
	{
		public static string GetDescription(this Enum value)
		{
			Type type = value.GetType();
			// GetName gives null for a value with no named member, such as an integer cast to the
			// enum, so the method returns null.
			string name = Enum.GetName(type, value);
			if (name != null)
			{
				FieldInfo field = type.GetField(name);
				if (field != null)
				{
					DescriptionAttribute attribute =
						Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
					if (attribute != null)
					{
						return attribute.Description;
					}
				}
			}

			return null;
		}
	}
}
