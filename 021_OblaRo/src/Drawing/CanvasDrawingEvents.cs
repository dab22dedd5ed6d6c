/*
 * Event argument types that carry a drawing; the added and removed variants also carry the parent
 * drawing it was added to or removed from.
 */
namespace OblaRo.Drawing;

public class CanvasDrawingEventArgs : EventArgs
{
	public CanvasDrawingEventArgs(CanvasDrawing drawing)
	{
		this.Drawing = drawing;
	}

	public CanvasDrawing Drawing { get; }
}

public class CanvasDrawingAddedEventArgs : CanvasDrawingEventArgs
{
	public CanvasDrawingAddedEventArgs(CanvasDrawing drawing, CanvasDrawing addedTo) : base(drawing)
	{
		this.AddedToParent = addedTo;
	}

	/// <summary>
	/// Set only by the constructor from addedTo and never changed afterwards.
	/// </summary>
	public CanvasDrawing AddedToParent { get; }
}

public class CanvasDrawingRemovedEventArgs : CanvasDrawingEventArgs
{
	public CanvasDrawingRemovedEventArgs(CanvasDrawing drawing, CanvasDrawing removedFrom) : base(drawing)
	{
		this.RemovedFromParent = removedFrom;
	}

	public CanvasDrawing RemovedFromParent { get; }
}
