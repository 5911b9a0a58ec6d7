/*
 * Turns a bool into a background brush: a fixed hex brush when the group counts as selected, white
 * otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Obnodex.WellAssignments.Helpers
{
    public class BooleanToGroupSelectedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-null parameter inverts the test, so false then selects; a null or non-bool
            // value throws on the cast.
            if (!(parameter == null ? (bool)value : !(bool)value)) return new SolidColorBrush(Colors.White);

            return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#e5f8d2")); 
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
