/*
 * Halves a bound length to give the centre coordinate for a rotation.
 */
#region using

using System;
using System.Globalization;
using System.Windows.Data;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public class RotateTransformCentreConverter : IValueConverter
	{
		/// <inheritdoc />
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Throws if the value is not a boxed double, null included.
			return (double)value / 2;
		}

		/// <inheritdoc />
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
