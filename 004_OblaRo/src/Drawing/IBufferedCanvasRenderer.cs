using System.Threading.Tasks;

namespace OblaRo.Drawing;

/// <summary>
/// A canvas renderer that draws into a buffer, shown through <see cref="Brush"/> and captured as an
/// image.
/// </summary>
public interface IBufferedCanvasRenderer : ICanvasRenderer
{
    System.Windows.Media.Brush Brush { get; }

    event EventHandler BrushChanged;

    void InvalidateCache();

    Task<System.Windows.Media.ImageDrawing> Capture();
}
