/*
 * Converts a bool to Visibility with inverted meaning, so true hides an element and false shows
 * it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BranoVio.Converters
{
    public class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null hides the element, while any other non-bool value is treated as false below and
            // so shows it.
            if (value == null)
            {
                return Visibility.Collapsed;
            }

            var booleanValue = false;
            if (value is bool)
            {
                booleanValue = (bool) value;
            }

            return booleanValue ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
