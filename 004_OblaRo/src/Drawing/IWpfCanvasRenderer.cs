using OblaRo.Controls.Drawing;

namespace OblaRo.Drawing;

/// <summary>
/// A buffered canvas renderer that renders the canvas through a WPF visual tree.
/// </summary>
public interface IWpfCanvasRenderer : IBufferedCanvasRenderer
{
    CanvasContainerVisual Visual { get; }
}
