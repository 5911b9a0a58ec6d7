using System;
using System.ComponentModel;
using System.Reflection;
using Jaldevan.Core.Utilities;

namespace Jaldevan.Core.Wpf
{
    /// <summary>Text shown for an enum member.</summary>
    public static class EnumDescriptionConverter
    {
        /// <summary>
        /// The [DynamicEnumValue] DisplayName where there is one, else the [Description], else the
        /// member's name; an empty string for null.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var name = value.ToString();
            var field = value.GetType().GetField(name);
            var dynamicValue = field?.GetCustomAttribute<DynamicEnumValueAttribute>();
            if (dynamicValue?.DisplayName != null)
            {
                return dynamicValue.DisplayName;
            }

            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }
}
