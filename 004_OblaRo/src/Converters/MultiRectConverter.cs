using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace OblaRo.Converters
{
	/// <summary>
	/// The left part of a bounds rectangle: the bounds and a fraction from 0 to 1 give the rectangle
	/// that covers that fraction of the width.
	/// </summary>
	public sealed class MultiRectConverter : IMultiValueConverter
	{
		public static readonly MultiRectConverter Instance = new();

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values.Length < 2 || values[0] is not Rect bounds || bounds.IsEmpty)
				return Rect.Empty;

			var fraction = values[1] is IConvertible value ? value.ToDouble(culture) : 0d;
			return new Rect(bounds.X, bounds.Y, bounds.Width * Math.Clamp(fraction, 0d, 1d), bounds.Height);
		}

		/// <summary>
		/// The rectangle gives back neither the bounds nor the fraction.
		/// </summary>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
			=> [Binding.DoNothing, Binding.DoNothing];
	}
}
