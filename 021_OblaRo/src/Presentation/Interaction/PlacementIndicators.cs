using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// The indicators drawn while a shape is placed or a region is dragged out.
/// </summary>
internal static class PlacementIndicators
{
    private static readonly Color Accent = new("#3366ff");

    /// <summary>A dashed outline of the shape, in the selection accent, over a light halo.</summary>
    public static IndicatorAppearance Outlined(Geometry surfaceShape) =>
        new(surfaceShape, Accent, Halo: Colors.White);
}
