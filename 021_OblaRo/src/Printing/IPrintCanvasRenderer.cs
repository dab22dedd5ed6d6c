using OblaRo.Drawing;

namespace OblaRo.Printing;

/// <summary>
/// The canvas renderer that draws print pages.
/// </summary>
public interface IPrintCanvasRenderer : ICanvasRenderer
{
}
