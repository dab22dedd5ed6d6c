using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace OblaRo.Applications.Converters
{
    /// <summary>
    /// Joins several conditions, each a boolean or a <see cref="Visibility"/> (visible counts as
    /// true), into one.
    /// </summary>
    public class ConditionalMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Visible when every condition holds, otherwise collapsed.
        /// </summary>
        public static readonly ConditionalMultiConverter AndVisible = new();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var all = values.Length > 0 && values.All(v => v is true || v is Visibility.Visible);
            return all ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
