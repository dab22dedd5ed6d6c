/*
 * Combines several bound values into one logical OR.
 */
#region using

using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public class BooleanOrConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// Anything that is not a bool, null included, counts as false, and an empty array
			// gives false.
			return values.Any(v => v is bool b && b);
		}

		/// <inheritdoc />
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
