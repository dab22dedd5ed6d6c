/*
 * Gives the top-centre point of a square of the bound width, where a clockwise arc starts at zero
 * degrees; invalid or non-positive sizes give the origin.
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
	public class StartPointConverter : IValueConverter
	{
		/// <inheritdoc />
		[Obsolete]
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is double size && size > 0)
				return new Point(size / 2, 0);
			return default(Point);
		}

		/// <inheritdoc />
		[Obsolete]
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
