// Stand-in for gong-wpf-dragdrop (not served here): the adorner a drop target shows while a drag is
// over it; DragDrop creates it from IDropInfo.DropTargetAdorner with (adorned element, drop info).
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop;

public abstract class DropTargetAdorner : Adorner
{
	protected DropTargetAdorner(UIElement adornedElement, DropInfo dropInfo)
		: base(adornedElement)
	{
		DropInfo = dropInfo;
		IsHitTestVisible = false;
	}

	public DropInfo DropInfo { get; internal set; }

	protected static Brush HighlightBrush { get; } = Freeze(new SolidColorBrush(Color.FromArgb(0x40, 0x33, 0x99, 0xFF)));

	protected static Pen HighlightPen { get; } = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(0x33, 0x99, 0xFF)), 2));

	/// <summary>The bounds of the item under the mouse in the adorned element, or null.</summary>
	protected Rect? TargetItemBounds =>
		DropInfo.VisualTargetItem is { } item && item.IsDescendantOf(AdornedElement)
			? item.TransformToAncestor(AdornedElement).TransformBounds(new Rect(item.RenderSize))
			: null;

	private static T Freeze<T>(T freezable) where T : Freezable
	{
		freezable.Freeze();
		return freezable;
	}
}
