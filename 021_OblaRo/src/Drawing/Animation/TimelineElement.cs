/*
 * A plain ScriptElement subtype with the same two constructors, with or without content, and no
 * behaviour of its own.
 */
namespace OblaRo.Drawing.Animation;

public class TimelineElement : ScriptElement
{
    public TimelineElement(TimeSpan begin, ICanvasContext canvasContext)
        : base(begin, canvasContext) { }


    public TimelineElement(TimeSpan begin, CanvasDrawing content, ICanvasContext canvasContext)
        : base(begin, content, canvasContext) { }
}
