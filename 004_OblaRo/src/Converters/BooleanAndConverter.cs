/*
 * Combines several bound values into one result: true only when every value is a boxed true,
 * mapped to Visible or Collapsed for a Visibility target.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace OblaRo.Converters
{
    public class BooleanAndConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Empty input gives false; null or non-bool entries count as false.
            var all = values.Length > 0 && values.All(v => v is bool b && b);

            if (targetType == typeof(Visibility))
            {
                return all ? Visibility.Visible : Visibility.Collapsed;
            }

            return all;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
