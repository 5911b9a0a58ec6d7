/*
 * Maps a SampleUseEnum value to a fill brush for binding in XAML, building a new brush on each
 * call.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Obnodex.WellAssignments.Helpers
{
    class SampleUseEnumToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a SampleUseEnum, including null, yields null.
            if (value is Core.DataClasses.SampleUseEnum && value != null)
            {
                Core.DataClasses.SampleUseEnum sampleUse = (Core.DataClasses.SampleUseEnum)value;
                switch (sampleUse)
                {
                    // None gets white and the four named uses get fixed hex brushes parsed by
                    // BrushConverter, which returns a SolidColorBrush typed as object.
                    case Core.DataClasses.SampleUseEnum.None:
                        return new SolidColorBrush(Colors.White);
                    case Core.DataClasses.SampleUseEnum.Standard:
                        return new BrushConverter().ConvertFrom("#003366");
                    case Core.DataClasses.SampleUseEnum.Control:
                        return new BrushConverter().ConvertFrom("#FF8022");
                    case Core.DataClasses.SampleUseEnum.Unknown:
                        return new BrushConverter().ConvertFrom("#999999");
                    case Core.DataClasses.SampleUseEnum.Blank:
                        return new BrushConverter().ConvertFrom("#00CCFF");
                    // Any other value, such as an integer cast to the enum with no name, shows
                    // OrangeRed.
                    default:
                        return new SolidColorBrush(Colors.OrangeRed);
                }
            }
            return null;
        }

        /// <summary>
        /// Conversion is one-way; a two-way binding throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
