// Stand-in for Infragistics' WPF dock manager (not served here): the bar on the inner edge of a
// docked split pane; dragging it sets the pane's width or height.
using System.Windows.Controls;

namespace Infragistics.Windows.DockManager;

public class DockedPaneSplitter : PaneSplitter
{
	internal DockedPaneSplitter(SplitPane pane) => Pane = pane;

	internal SplitPane Pane { get; }

	internal Dock Side { get; set; }

	protected override void Resize(double horizontalChange, double verticalChange)
	{
		var owner = Pane.OwnerDockManager;
		switch (Side)
		{
			case Dock.Left:
				Pane.Width = Limit(Pane.ActualWidth + horizontalChange, Pane.MinWidth, owner?.ActualWidth);
				break;
			case Dock.Right:
				Pane.Width = Limit(Pane.ActualWidth - horizontalChange, Pane.MinWidth, owner?.ActualWidth);
				break;
			case Dock.Top:
				Pane.Height = Limit(Pane.ActualHeight + verticalChange, Pane.MinHeight, owner?.ActualHeight);
				break;
			case Dock.Bottom:
				Pane.Height = Limit(Pane.ActualHeight - verticalChange, Pane.MinHeight, owner?.ActualHeight);
				break;
		}
	}

	private static double Limit(double value, double min, double? available)
	{
		var max = available is > Thickness ? available.Value - Thickness : double.PositiveInfinity;
		return Math.Max(Math.Min(value, max), Math.Max(min, 0));
	}
}
