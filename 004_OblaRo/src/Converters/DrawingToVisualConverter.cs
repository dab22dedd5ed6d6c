#region using

using System;
using System.Globalization;
using System.Windows.Data;
using OblaRo.Drawing;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public sealed class DrawingToVisualConverter : IValueConverter
	{
		#region IValueConverter Members

		/// <summary>
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}

		/// <summary>
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Conversion is one-way; ConvertBack throws, so this converter only suits OneWay or
			// OneTime bindings.
			throw new NotImplementedException();
		}

		#endregion
	}
}
