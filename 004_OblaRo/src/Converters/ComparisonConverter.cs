/*
 * Reports whether a bound value equals CompareTo, which is a dependency property so it can itself
 * be bound.
 */
#region using

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

#endregion

namespace OblaRo.Converters
{
	[ValueConversion(typeof(object), typeof(bool))]
	public class ComparisonConverter : DependencyObject, IValueConverter
	{
		public static readonly DependencyProperty CompareToProperty =
			DependencyProperty.Register("CompareTo", typeof(object), typeof(ComparisonConverter), new UIPropertyMetadata(null));

		public object CompareTo
		{
			get => GetValue(CompareToProperty);
			set => SetValue(CompareToProperty, value);
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Uses CompareTo's own Equals, so a null CompareTo gives false, even when the value is
			// null too.
			return CompareTo?.Equals(value) == true;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
