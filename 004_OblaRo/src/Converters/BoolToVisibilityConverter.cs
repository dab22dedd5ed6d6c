/*
 * Shows an element for true and collapses it for false, so it takes no layout space; non-bool
 * input gives null.
 */
#region using

using System.Windows;
using System.Windows.Data;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	[ValueConversion(typeof(bool), typeof(Visibility))]
	public sealed class BoolToVisibilityConverter : BoolConverter<Visibility>
	{
		/// <summary>
		/// </summary>
		public BoolToVisibilityConverter()
		{
			TrueValue = Visibility.Visible;
			FalseValue = Visibility.Collapsed;
		}
	}
}
