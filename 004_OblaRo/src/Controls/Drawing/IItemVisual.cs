using OblaRo.Drawing;

namespace OblaRo.Controls.Drawing;

/// <summary>
/// A visual that shows one item within a canvas context.
/// </summary>
public interface IItemVisual<out TItem>
    where TItem : class
{
    TItem Item { get; }

    ICanvasContext CanvasContext { get; }
}
