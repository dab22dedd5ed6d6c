using System.Windows.Media;
using OblaRo.Drawing;

namespace OblaRo.Controls.Drawing.Indicators;

/// <summary>
/// A handle of an indicator that the user drags; <see cref="HandleIndex"/> is its place among the
/// handles of its kind.
/// </summary>
public abstract class IndicatorHandle : IndicatorPart
{
    protected IndicatorHandle(GeometryDrawing drawing, int handleIndex) : base(drawing, HittablePart.All)
    {
        HandleIndex = handleIndex;
    }

    public int HandleIndex { get; }
}
