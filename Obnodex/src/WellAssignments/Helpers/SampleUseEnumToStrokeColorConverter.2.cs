/*
 * Maps a SampleUseEnum value to an outline brush, a new one per call; standard, qC, unknown and
 * blank use the same hex strings that SampleUseEnumToColorConverter uses for its matching cases.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Obnodex.WellAssignments.Helpers
{
    class SampleUseEnumToStrokeColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a non-enum value yields null, leaving the binding with no brush.
            if (value is Core.DataClasses.SampleUseEnum && value != null)
            {
                Core.DataClasses.SampleUseEnum sampleUse = (Core.DataClasses.SampleUseEnum)value;
                switch (sampleUse)
                {
                    // Each named use is parsed from a hex string by BrushConverter into a brush
                    // typed as object.
                    case Core.DataClasses.SampleUseEnum.unassigned:
                        return new BrushConverter().ConvertFrom("#000000");
                    case Core.DataClasses.SampleUseEnum.standard:
                        return new BrushConverter().ConvertFrom("#003366");
                    case Core.DataClasses.SampleUseEnum.qC:
                        return new BrushConverter().ConvertFrom("#FF8022");
                    case Core.DataClasses.SampleUseEnum.unknown:
                        return new BrushConverter().ConvertFrom("#999999");
                    case Core.DataClasses.SampleUseEnum.blank:
                        return new BrushConverter().ConvertFrom("#00CCFF");
                    // Values without a case, such as an undefined cast integer, fall back to
                    // OrangeRed.
                    default:
                        return new SolidColorBrush(Colors.OrangeRed);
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
