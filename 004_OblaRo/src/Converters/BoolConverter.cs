#region using

using System;
using System.Globalization;
using System.Windows.Data;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public abstract class BoolConverter<T> : IValueConverter
	{
		/// <summary>
		/// </summary>
		public T TrueValue { get; set; }

		/// <summary>
		/// </summary>
		public T FalseValue { get; set; }

		#region IValueConverter Members

		/// <summary>
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Null and non-bool input yield null rather than FalseValue.
			if (!(value is bool i))
				return null;
			return i ? TrueValue : FalseValue;
		}

		/// <summary>
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// TrueValue is tested first, so when both values are equal ConvertBack always returns
			// true. A value matching neither gives null.
			if (Equals(value, TrueValue))
				return true;
			if (Equals(value, FalseValue))
				return false;
			return null;
		}

		#endregion
	}
}
