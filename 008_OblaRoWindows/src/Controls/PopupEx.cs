/*
 * While open, this popup shifts its horizontal offset by 0.1 and back on each cursor query over
 * its placement target, leaving the offset where it began up to floating-point rounding.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace OblaRo.Windows.Controls
{
	public class PopupEx : Popup
	{
		protected override void OnOpened(EventArgs e)
		{
			// The handler is attached only while open and removed in OnClosed.
			if (PlacementTarget != null)
				PlacementTarget.QueryCursor += PlacementTarget_QueryCursor;
			base.OnOpened(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			if (PlacementTarget != null)
				PlacementTarget.QueryCursor -= PlacementTarget_QueryCursor;
			base.OnClosed(e);
		}

		private void PlacementTarget_QueryCursor(object sender, QueryCursorEventArgs e)
		{
			HorizontalOffset += 0.1;
			HorizontalOffset += -0.1;
		}
	}
}
