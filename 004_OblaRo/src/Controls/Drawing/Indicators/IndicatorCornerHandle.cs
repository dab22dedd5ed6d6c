using System.Windows.Input;
using System.Windows.Media;

namespace OblaRo.Controls.Drawing.Indicators;

/// <summary>
/// A handle at a corner: 0 top left, 1 top right, 2 bottom right, 3 bottom left.
/// </summary>
public class IndicatorCornerHandle : IndicatorHandle
{
    public IndicatorCornerHandle(GeometryDrawing drawing, int handleIndex) : base(drawing, handleIndex)
    {
    }

    public override Cursor? Cursor => HandleIndex % 2 == 0 ? Cursors.SizeNWSE : Cursors.SizeNESW;
}
