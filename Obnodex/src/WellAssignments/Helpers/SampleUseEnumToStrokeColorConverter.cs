/*
 * Maps a SampleUseEnum value to the brush for a well's outline in a one-way WPF binding. Convert
 * gives each named sample use its own fixed colour, and ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Obnodex.WellAssignments.Helpers
{
    internal class SampleUseEnumToStrokeColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a SampleUseEnum, including null, gets null back instead of a
            // brush.
            if (value is Obnodex.Core.DataClasses.SampleUseEnum && value != null)
            {
                Obnodex.Core.DataClasses.SampleUseEnum sampleUseEnum = (Obnodex.Core.DataClasses.SampleUseEnum)value;

                switch (sampleUseEnum)
                {
                    case Obnodex.Core.DataClasses.SampleUseEnum.Unknown:
                        // Each case parses its hex string with a new BrushConverter on every call.
                        return new BrushConverter().ConvertFrom("#000000") as SolidColorBrush;

                    case Obnodex.Core.DataClasses.SampleUseEnum.Standard:
                        return new BrushConverter().ConvertFrom("#003366") as SolidColorBrush;

                    case Obnodex.Core.DataClasses.SampleUseEnum.Control:
                        return new BrushConverter().ConvertFrom("#FF8022") as SolidColorBrush;

                    case Obnodex.Core.DataClasses.SampleUseEnum.Blank:
                        return new BrushConverter().ConvertFrom("#999999") as SolidColorBrush;

                    // A value with no case here, such as a number outside the named members, falls
                    // back to OrangeRed.
                    default:
                        return new SolidColorBrush(Colors.OrangeRed);
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings work with this converter; a two-way binding would throw here.
            throw new NotSupportedException();
        }
    }
}
