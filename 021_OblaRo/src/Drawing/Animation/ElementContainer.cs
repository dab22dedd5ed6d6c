/*
 * Drawing container adding nothing but a constructor that forwards the canvas context.
 */
namespace OblaRo.Drawing.Animation;

public class ElementContainer : DrawingContainer
{
    public ElementContainer(ICanvasContext context) : base(context) { }
}
