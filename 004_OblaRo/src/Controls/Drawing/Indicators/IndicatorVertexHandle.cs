using System.Windows.Input;
using System.Windows.Media;

namespace OblaRo.Controls.Drawing.Indicators;

/// <summary>
/// A handle at a point of a shape; <see cref="IndicatorHandle.HandleIndex"/> is the point's index.
/// </summary>
public class IndicatorVertexHandle : IndicatorHandle
{
    public IndicatorVertexHandle(GeometryDrawing drawing, int handleIndex) : base(drawing, handleIndex)
    {
    }

    public override Cursor? Cursor => Cursors.SizeAll;
}
