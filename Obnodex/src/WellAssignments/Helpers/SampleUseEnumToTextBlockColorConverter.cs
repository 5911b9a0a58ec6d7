/*
 * Chooses the brush for a well's label text from its SampleUseEnum value in a one-way WPF binding.
 * Blank and Standard share one brush and every other sample use gets the other, while input that
 * is not the enum gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Obnodex.WellAssignments.Helpers
{
    internal class SampleUseEnumToTextBlockColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Obnodex.Core.DataClasses.SampleUseEnum && value != null)
            {
                Obnodex.Core.DataClasses.SampleUseEnum sampleUseEnum = (Obnodex.Core.DataClasses.SampleUseEnum)value;

                switch (sampleUseEnum)
                {
                    // Blank and Standard return the same colour; the default branch covers
                    // Unknown, Control and any other value.
                    case Obnodex.Core.DataClasses.SampleUseEnum.Blank:
                        return new BrushConverter().ConvertFrom("#FFFFFF") as SolidColorBrush;

                    case Obnodex.Core.DataClasses.SampleUseEnum.Standard:
                        return new BrushConverter().ConvertFrom("#FFFFFF") as SolidColorBrush;
                    default:
                        return new BrushConverter().ConvertFrom("#000000") as SolidColorBrush;
                }
            }
            return null;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A brush cannot be converted back to a sample use.
            throw new NotSupportedException();
        }
    }
}
