namespace OblaRo.Drawing;

/// <summary>
/// The canvas renderer the image stamper renders its canvas with.
/// </summary>
public interface IImageStamperCanvasRenderer : ICanvasRenderer
{
}
