using OblaRo.Drawing.Shapes;
using OblaRo.Media;

namespace OblaRo.Drawing;

public class CanvasDrawingCopyOptions :  PlatformObjectCopyOptions, ICanvasDrawingCopyOptions
{
	public bool DoNotCopyChildren
	{
		get;
		set;
	}

	public bool DoNotCopyMedia
	{
		get;
		set;
	}

	public CanvasDrawingCopyOptions()
	{

	}

	/// <summary>
	/// This is a single shared instance with both flags false. Its setters are public, so setting a
	/// flag on it changes it for every user.
	/// </summary>
	public static ICanvasDrawingCopyOptions None { get; } = new CanvasDrawingCopyOptions();
}

/// <summary>
/// Base class for a hierarchical structure of presentation components such as a <see cref="Canvas"/>,
/// <see cref="Media.Media"/> items, and <see cref="DrawingContainer"/> items.
/// </summary>
public class CanvasDrawing<TStyle> : CanvasDrawing, ICanvasDrawing<TStyle> where TStyle: Style, new()
{
	public CanvasDrawing()
		: base(new TStyle())
	{
	}
	public CanvasDrawing(Shape shape)
		: base(new TStyle(), shape)
	{
	}

	protected CanvasDrawing(ICanvasContext canvasContext)
		: base(new TStyle(), canvasContext)
	{

	}

	protected CanvasDrawing(TStyle style, ICanvasContext canvasContext)
		: base(style, canvasContext)
	{

	}

	/// <summary>
	/// Every constructor here gives the base a TStyle, and this cast relies on that.
	/// </summary>
	public new TStyle Style => (TStyle)base.Style;
}
