using System;

namespace Jaldevan.Core.Utilities
{
    /// <summary>Display text and limit percent of an enum member.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DynamicEnumValueAttribute : Attribute
    {
        public string DisplayName { get; set; }

        public int LimitPercent { get; set; }
    }
}
