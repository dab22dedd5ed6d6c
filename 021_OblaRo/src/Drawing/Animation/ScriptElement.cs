/*
 * Reference-counted base for timed canvas elements: a begin time, the canvas context and optional
 * content, which subclasses may set later, as media elements do on first reference.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Threading;

namespace OblaRo.Drawing.Animation;

public class ScriptElement : ReferenceCounterAsync
{
    public ScriptElement(TimeSpan begin, ICanvasContext canvasContext)
        : this(begin, null, canvasContext) { }


    public ScriptElement(TimeSpan begin, CanvasDrawing? content, ICanvasContext canvasContext)
    {
        CanvasContext = canvasContext;
        Content = content;
        Begin = begin;
    }


    protected ICanvasContext CanvasContext { get; }

    public TimeSpan Begin { get; }
    public CanvasDrawing? Content { get; protected set; }
}
