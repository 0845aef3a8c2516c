/*
 * Combines several bound bools into their logical AND for a WPF multi-binding.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace BranoVio.Converters
{
    public class MultiBoolConverter : IMultiValueConverter
    {
        public virtual object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // An empty array gives false, and a null or non-bool entry makes the cast throw.
            return values.Length > 0 && values.All(value => (bool)value);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
