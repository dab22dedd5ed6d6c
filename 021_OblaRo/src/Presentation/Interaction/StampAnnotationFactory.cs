using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// Fabricates a stamp: the stamp's path drawn into the bounds of the placed shape, in the stamp
/// tool's fill.
/// </summary>
internal sealed class StampAnnotationFactory(SemanticKey key, Geometry.Path stamp, Color fill, BlendMode blend, float opacity) : IPlacementFactory {
	/// <inheritdoc />
	public Visual BuildVisual(Id<Visual> id, Geometry surfaceShape, Matrix surfaceToLocal, float lengthScale) =>
		new() {
			Id = id,
			Key = key,
			Geometry = stamp with { Bounds = surfaceShape.Transform(surfaceToLocal).Bounds },
			Style = new Style { Fill = new Brush.SolidColor(fill), BlendMode = blend, Opacity = opacity },
			Layout = Layout.Inherited.Instance
		};

	/// <inheritdoc />
	public IndicatorAppearance BuildIndicator(Geometry surfaceShape) => PlacementIndicators.Outlined(surfaceShape);
}
