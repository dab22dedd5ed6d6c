/*
 * Canvas drawing with a filled style that can switch automatic mask generation on or off.
 */
using OblaRo.Drawing.Effects;

namespace OblaRo.Drawing;

public interface IDrawingContainer : ICanvasDrawing<FilledStyle>
{
    bool AutoGenerateMask { get; set; }
}
