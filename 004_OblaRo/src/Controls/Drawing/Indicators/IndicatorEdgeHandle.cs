using System.Windows.Input;
using System.Windows.Media;

namespace OblaRo.Controls.Drawing.Indicators;

/// <summary>
/// A handle at the middle of an edge: 0 top, 1 right, 2 bottom, 3 left.
/// </summary>
public class IndicatorEdgeHandle : IndicatorHandle
{
    public IndicatorEdgeHandle(GeometryDrawing drawing, int handleIndex) : base(drawing, handleIndex)
    {
    }

    public override Cursor? Cursor => HandleIndex % 2 == 0 ? Cursors.SizeNS : Cursors.SizeWE;
}
