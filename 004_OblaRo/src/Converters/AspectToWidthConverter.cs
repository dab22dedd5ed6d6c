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
	public class AspectToWidthConverter : IValueConverter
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

				if (v == 0)
					return 0;

				// Mirrors AspectToHeightConverter: below 1 the width stays at the parameter,
				// otherwise it grows, so 100 at 1.5 gives 150.
				if (v < 1)
					return p;
				return p * v;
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
