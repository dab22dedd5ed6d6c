/*
 * Gives the radii for an arc inside a square of the bound width, half the width on each axis;
 * zero, negative or non-double input gives an empty Size.
 */
#region using

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public class ArcSizeConverter : IValueConverter
	{
		/// <inheritdoc />
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is double size && size > 0)
				return new Size(size / 2, size / 2);
			return default(Size);
		}

		/// <inheritdoc />
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
