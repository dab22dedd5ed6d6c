// Stand-in for Infragistics' WPF dock manager (not served here): lays the docked root split panes
// and their splitters out like a DockPanel, in the order given by the dock manager; the last shown
// pane fills the rest. Empty split panes and their splitters take no room.
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Windows.DockManager;

internal sealed class DockLayoutPanel : Panel
{
	private readonly List<(UIElement Element, Dock Side)> _order = [];

	protected override UIElementCollection CreateUIElementCollection(FrameworkElement logicalParent) =>
		new(this, null);

	/// <summary>Sets the elements in layout order; elements not named are taken out.</summary>
	internal void SetLayout(IReadOnlyList<(UIElement Element, Dock Side)> order)
	{
		foreach (var stale in InternalChildren.Cast<UIElement>().Where(c => order.All(o => o.Element != c)).ToList())
			InternalChildren.Remove(stale);

		foreach (var (element, _) in order)
		{
			if (!InternalChildren.Contains(element))
				InternalChildren.Add(element);
		}

		_order.Clear();
		_order.AddRange(order);
		InvalidateMeasure();
	}

	private List<(UIElement Element, Dock Side)> Shown(out UIElement? fill)
	{
		var panes = _order.Where(o => o.Element is SplitPane pane && XamDockManager.HasContent(pane)).ToList();
		fill = panes.Count > 0 ? panes[^1].Element : null;
		var filling = fill;
		return _order.Where(o => o.Element switch
		{
			SplitPane pane => XamDockManager.HasContent(pane),
			DockedPaneSplitter splitter => splitter.Pane != filling && XamDockManager.HasContent(splitter.Pane),
			_ => o.Element.Visibility != Visibility.Collapsed
		}).ToList();
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		var shown = Shown(out _);
		double width = 0, height = 0, usedWidth = 0, usedHeight = 0;

		foreach (UIElement child in InternalChildren)
		{
			if (shown.All(s => s.Element != child))
				child.Measure(default);
		}

		foreach (var (child, side) in shown)
		{
			child.Measure(new Size(Math.Max(0, availableSize.Width - usedWidth), Math.Max(0, availableSize.Height - usedHeight)));
			var desired = child.DesiredSize;
			if (side is Dock.Left or Dock.Right)
			{
				height = Math.Max(height, usedHeight + desired.Height);
				usedWidth += desired.Width;
			}
			else
			{
				width = Math.Max(width, usedWidth + desired.Width);
				usedHeight += desired.Height;
			}
		}

		return new Size(Math.Max(width, usedWidth), Math.Max(height, usedHeight));
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var shown = Shown(out var fill);
		double left = 0, top = 0, right = 0, bottom = 0;

		foreach (UIElement child in InternalChildren)
		{
			if (shown.All(s => s.Element != child))
				child.Arrange(default);
		}

		foreach (var (child, side) in shown)
		{
			var desired = child.DesiredSize;
			var rect = new Rect(left, top,
				Math.Max(0, finalSize.Width - left - right),
				Math.Max(0, finalSize.Height - top - bottom));

			if (child != fill)
			{
				switch (side)
				{
					case Dock.Left:
						rect.Width = Math.Min(desired.Width, rect.Width);
						left += rect.Width;
						break;
					case Dock.Right:
						rect.Width = Math.Min(desired.Width, rect.Width);
						right += rect.Width;
						rect.X = Math.Max(0, finalSize.Width - right);
						break;
					case Dock.Top:
						rect.Height = Math.Min(desired.Height, rect.Height);
						top += rect.Height;
						break;
					default:
						rect.Height = Math.Min(desired.Height, rect.Height);
						bottom += rect.Height;
						rect.Y = Math.Max(0, finalSize.Height - bottom);
						break;
				}
			}

			child.Arrange(rect);
		}

		return finalSize;
	}
}
