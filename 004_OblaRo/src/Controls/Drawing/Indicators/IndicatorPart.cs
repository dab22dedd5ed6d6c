using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Drawing;

namespace OblaRo.Controls.Drawing.Indicators;

/// <summary>
/// One drawing of an indicator: drawn in the indicator's render pass and hit-tested on the part
/// <see cref="HitPart"/> names.
/// </summary>
public abstract class IndicatorPart
{
    protected IndicatorPart(GeometryDrawing drawing, HittablePart hitPart)
    {
        Drawing = drawing;
        HitPart = hitPart;
    }

    public GeometryDrawing Drawing { get; }

    public HittablePart HitPart { get; }

    /// <summary>
    /// The cursor shown while the mouse is over this part; null keeps the indicator's cursor.
    /// </summary>
    public virtual Cursor? Cursor => null;
}
