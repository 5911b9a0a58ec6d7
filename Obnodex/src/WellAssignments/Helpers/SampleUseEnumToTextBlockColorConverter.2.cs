/*
 * Picks a text brush for a SampleUseEnum value: one fixed hex brush for unknown and standard,
 * another for every other value, built anew on each call.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Obnodex.WellAssignments.Helpers
{
    class SampleUseEnumToTextBlockColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a non-enum value returns null.
            if (value is Core.DataClasses.SampleUseEnum && value != null)
            {
                Core.DataClasses.SampleUseEnum sampleUse = (Core.DataClasses.SampleUseEnum)value;
                switch (sampleUse)
                {
                    case Core.DataClasses.SampleUseEnum.unknown:
                    case Core.DataClasses.SampleUseEnum.standard:
                        return new BrushConverter().ConvertFrom("#FFFFFF");
                    // The default also covers values with no case, including undefined cast
                    // integers.
                    default:
                        return new BrushConverter().ConvertFrom("#000000");
                }
            }
            return null;
        }

        /// <summary>
        /// One-way only; ConvertBack throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
