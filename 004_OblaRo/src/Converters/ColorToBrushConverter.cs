/*
 * Turns a WPF colour or either OblaRo colour type into a frozen solid brush, and turns a solid
 * brush back into an OblaRo Drawing colour.
 */
#region using

using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Brush = System.Windows.Media.Brush;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public class ColorToBrushConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Only a Brush target is served; a property typed as SolidColorBrush or object gets
			// null.
			if (targetType != typeof(Brush))
				return null;

			// OblaRo Drawing and Graphics colours are first turned into WPF colours, so all
			// three kinds share the brush code below.
			if (value is Drawing.Color c2)
				value = c2.ToWpfColor();

			if (value is Graphics.Color c3)
				value = c3.ToWpfColor();

			if (!(value is System.Windows.Media.Color color))
				return null;

			SolidColorBrush result = new SolidColorBrush(color);
			// Freezing makes the brush read-only, so it can be shared across threads and needs no
			// change tracking.
			result.Freeze();
			return result;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return value is SolidColorBrush brush ? new Drawing.Color?(brush.Color.ToOblaRoColor()) : null;
		}

		#endregion
	}
}
