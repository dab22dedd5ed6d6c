// Stand-in for Infragistics' WPF dock manager (not served here): the bar between two children of a
// split pane; dragging it shifts their relative sizes.
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Windows.DockManager;

public class SplitPaneSplitter : PaneSplitter
{
	internal FrameworkElement? Before { get; set; }

	internal FrameworkElement? After { get; set; }

	internal Orientation BarOrientation { get; set; }

	protected override void Resize(double horizontalChange, double verticalChange)
	{
		if (Before is null || After is null)
			return;

		var vertical = BarOrientation == Orientation.Vertical;
		var change = vertical ? horizontalChange : verticalChange;
		var before = vertical ? Before.ActualWidth : Before.ActualHeight;
		var after = vertical ? After.ActualWidth : After.ActualHeight;
		var total = before + after;
		if (total <= 0)
			return;

		var minBefore = vertical ? Before.MinWidth : Before.MinHeight;
		var minAfter = vertical ? After.MinWidth : After.MinHeight;
		var newBefore = Math.Clamp(before + change, Math.Min(minBefore, total), Math.Max(total - minAfter, 0));

		// The two relative sizes keep their sum, shared out as the pixels now are.
		var weight = SplitPane.GetRelativeSize(Before) + SplitPane.GetRelativeSize(After);
		SplitPane.SetRelativeSize(Before, weight * newBefore / total);
		SplitPane.SetRelativeSize(After, weight * (total - newBefore) / total);
	}
}
