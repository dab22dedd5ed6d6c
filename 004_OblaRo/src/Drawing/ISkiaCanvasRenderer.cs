namespace OblaRo.Drawing;

/// <summary>
/// A buffered canvas renderer that renders the canvas with Skia.
/// </summary>
public interface ISkiaCanvasRenderer : IBufferedCanvasRenderer
{
}
