#region using

using System;
using System.Globalization;
using System.Windows.Data;
using OblaRo.Logging;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public class AspectToHeightConverter : IValueConverter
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
			try
			{
				double p = System.Convert.ToDouble(parameter ?? 0);
				double v = System.Convert.ToDouble(value ?? 0);

				// A zero value returns 0 before it can reach the division below.
				if (v == 0)
					return 0;

				// Below 1 the height grows to keep the ratio: parameter 100 at 0.5 gives 200. At 1
				// or above it stays at the parameter.
				if (v < 1)
					return p / v;
				return p;
			}
			catch (Exception exception)
			{
				Log.Handle(exception, LogAspect.Wpf);
			}

			return 0;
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
			throw new NotImplementedException("The method or operation is not implemented.");
		}

		#endregion
	}
}
