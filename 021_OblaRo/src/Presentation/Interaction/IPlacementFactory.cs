using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using static OblaRo.Graphics.Brush;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// Builds the visual an annotation tool places, and the indicator shown while it is placed.
/// </summary>
internal interface IPlacementFactory
{
    /// <summary>
    /// Builds the placed visual from a shape drawn in surface space, taken into the parent's local
    /// space by <paramref name="surfaceToLocal"/>; lengths such as a corner radius are scaled by
    /// <paramref name="lengthScale"/>.
    /// </summary>
    Visual BuildVisual(Id<Visual> id, Geometry surfaceShape, Matrix surfaceToLocal, float lengthScale);

    /// <summary>
    /// The indicator outlining the shape while it is drawn.
    /// </summary>
    IndicatorAppearance BuildIndicator(Geometry surfaceShape);

    /// <summary>
    /// The backdrop fill the placed visual reads from what is behind it; null for a plain fill.
    /// </summary>
    Backdrop? Fill => null;

    /// <summary>
    /// Whether the indicator stays shown once the preview visual is materialized.
    /// </summary>
    bool IndicateWhileMaterialized => false;
}
