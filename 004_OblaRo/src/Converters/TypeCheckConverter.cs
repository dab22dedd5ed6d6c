using System;
using System.Globalization;
using System.Windows.Data;

namespace OblaRo.Converters
{
	/// <summary>
	/// True when the value is an instance of the type given as the parameter.
	/// </summary>
	[ValueConversion(typeof(object), typeof(bool))]
	public sealed class TypeCheckConverter : IValueConverter
	{
		public static readonly TypeCheckConverter Instance = new();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			=> parameter is Type type && type.IsInstanceOfType(value);

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			=> throw new NotSupportedException();
	}
}
