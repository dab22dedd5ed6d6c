namespace OblaRo.Models
{
	using Drawing;

	/// <summary>
	/// Utility mehtods for serialization
	/// </summary>
	public static class LabelFieldExtensions
	{
		#region Encode/Decode

		/// <summary>
		/// Encloses a value in '&lt;&gt;'
		/// </summary>
		/// <param name="c">Value to ncode</param>
		/// <returns>Encoded value</returns>
		public static string EncloseInBrackets(this LabelContent c)
		{
			// Empty gives no token at all, so a label built from it has no value. Name gives
			// "<Name>".
			return c == LabelContent.Empty ? string.Empty : $"<{c}>";
		}

		/// <summary>
		/// Convert a label position to a text align value
		/// </summary>
		/// <param name="c">Position value</param>
		/// <returns>Text alignment value</returns>
		public static TextAlign ToTextAlign(this LabelPosition c)
		{
			switch (c)
			{
				case LabelPosition.TopCenter:
				case LabelPosition.BottomCenter:
					return TextAlign.Center;

				case LabelPosition.TopRight:
				case LabelPosition.BottomRight:
					return TextAlign.Right;

				case LabelPosition.TopLeft:
					return TextAlign.Left;

				// Any position not listed above, including ones added later, aligns left.
				default:
					return TextAlign.Left;
			}
		}

		#endregion
	}
}
