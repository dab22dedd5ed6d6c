/*
 * Inverts a bool; since true maps to false, converting back inverts it again.
 */
#region using

using System.Windows.Data;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	[ValueConversion(typeof(bool), typeof(bool))]
	public sealed class BoolToNegativeConverter : BoolConverter<bool>
	{
		/// <summary>
		/// </summary>
		public BoolToNegativeConverter()
		{
			TrueValue = false;
			FalseValue = true;
		}
	}
}
