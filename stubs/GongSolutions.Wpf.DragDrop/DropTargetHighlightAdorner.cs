// Stand-in for gong-wpf-dragdrop (not served here): outlines the item a drop would go onto.
using System.Windows;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop;

public class DropTargetHighlightAdorner : DropTargetAdorner
{
	public DropTargetHighlightAdorner(UIElement adornedElement, DropInfo dropInfo)
		: base(adornedElement, dropInfo)
	{
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		if (TargetItemBounds is { } bounds)
			drawingContext.DrawRectangle(HighlightBrush, HighlightPen, bounds);
	}
}
