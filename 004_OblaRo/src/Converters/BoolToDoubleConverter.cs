/*
 * Maps true to 1.0 and false to 0.0, and back, through the base converter.
 */
#region using

using System.Windows.Data;

#endregion

namespace OblaRo.Converters
{
	[ValueConversion(typeof(bool), typeof(double))]
	public sealed class BoolToDoubleConverter : BoolConverter<double>
	{
		public BoolToDoubleConverter()
		{
			TrueValue = 1.0;
			FalseValue = 0.0;
		}
	}
}
