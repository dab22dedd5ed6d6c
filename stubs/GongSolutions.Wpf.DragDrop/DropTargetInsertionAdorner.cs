// Stand-in for gong-wpf-dragdrop (not served here): draws a line where a drop would insert, before
// or after the item under the mouse.
using System.Windows;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop;

public class DropTargetInsertionAdorner : DropTargetAdorner
{
	public DropTargetInsertionAdorner(UIElement adornedElement, DropInfo dropInfo)
		: base(adornedElement, dropInfo)
	{
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		var after = DropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem);
		if (TargetItemBounds is { } bounds)
		{
			if (DropInfo.VisualTargetItem is { } item && ItemsHelper.IsHorizontal(item))
			{
				var x = after ? bounds.Right : bounds.Left;
				drawingContext.DrawLine(HighlightPen, new Point(x, bounds.Top), new Point(x, bounds.Bottom));
			}
			else
			{
				var y = after ? bounds.Bottom : bounds.Top;
				drawingContext.DrawLine(HighlightPen, new Point(bounds.Left, y), new Point(bounds.Right, y));
			}
		}
		else
		{
			// No item under the mouse: the drop goes at the end of the items.
			var size = AdornedElement.RenderSize;
			drawingContext.DrawLine(HighlightPen, new Point(0, size.Height - 1), new Point(size.Width, size.Height - 1));
		}
	}
}
