/*
 * Shows the arrow cursor for true and hides the cursor for false, through the base converter's
 * two-way mapping.
 */
#region using

using System.Windows.Data;
using System.Windows.Input;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	[ValueConversion(typeof(bool), typeof(Cursor))]
	public sealed class BoolToCursorConverter : BoolConverter<Cursor>
	{
		/// <summary>
		/// </summary>
		public BoolToCursorConverter()
		{
			TrueValue = Cursors.Arrow;
			FalseValue = Cursors.None;
		}
	}
}
