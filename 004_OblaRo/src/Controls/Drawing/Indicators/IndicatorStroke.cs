using System.Windows.Media;
using OblaRo.Drawing;

namespace OblaRo.Controls.Drawing.Indicators;

/// <summary>
/// An outline of an indicator.
/// </summary>
public class IndicatorStroke : IndicatorPart
{
    public IndicatorStroke(GeometryDrawing drawing, HittablePart hitPart) : base(drawing, hitPart)
    {
    }
}
