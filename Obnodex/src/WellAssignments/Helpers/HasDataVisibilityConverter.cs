/*
 * Turns a bool into a double: 0.5 when true, 0 otherwise, for binding to a double-typed property.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Obnodex.WellAssignments.Helpers
{
    class HasDataVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws here; ConvertBack throws, so bindings must be
            // one-way.
            bool hasData = (bool)value;
            if (hasData)
            {
                return 0.500;
            }
            else
            {
                return 0d;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
